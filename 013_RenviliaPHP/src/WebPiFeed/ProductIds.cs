/*
 * Declares integer identifiers for WebPI feed products. It covers XDebug and PHP builds per PHP
 * version, some in 32-bit form and some in x64 form, each with an IIS Express variant. It also has
 * three version-independent IDs and two aliases that carry the server names used in the feed.
 */
namespace Renvilia.PHP.WebPiFeed
{
    /// <summary>
    /// The int underlying type lets members be cast to and from int; the largest value here,
    /// 0x708022, fits easily.
    /// </summary>
    public enum ProductIds : int
    {
        /// <summary>
        /// Each ForIISExpress member is 0x400000 above its plain counterpart, e.g. 0x601012 -
        /// 0x400000 = 0x201012 for XDebugForPHP72; members are grouped in pairs, not sorted by
        /// value.
        /// </summary>
        XDebugForPHP72ForIISExpress = 0x601012,
        XDebugForPHP72 = 0x201012,
        XDebugForPHP80ForIISExpress = 0x600422,
        XDebugForPHP80 = 0x200422,
        XDebugForPHP74ForIISExpress = 0x604012,
        XDebugForPHP74 = 0x204012,
        XDebugForPHP70ForIISExpress = 0x600412,
        XDebugForPHP70 = 0x200412,

        XDebugForPHP71ForIISExpress = 0x600812,
        XDebugForPHP71 = 0x200812,

        XDebugForPHP54ForIISExpress = 0x60400A,
        XDebugForPHP54 = 0x20400A,

        XDebugForPHP73ForIISExpress = 0x602012,
        XDebugForPHP73 = 0x202012,

        XDebugForPHP55ForIISExpress = 0x60800A,
        XDebugForPHP55 = 0x20800A,

        XDebugForPHP81ForIISExpress = 0x600822,
        XDebugForPHP81 = 0x200822,

        XDebugForPHP56ForIISExpress = 0x61000A,
        XDebugForPHP56 = 0x21000A,

        // PHP 64bit

        XDebugForPHP74x64ForIISExpress = 0x704012,
        /// <summary>
        /// Each x64 member is 0x100000 above the matching 32-bit member where one exists, e.g.
        /// 0x304012 against XDebugForPHP74 at 0x204012; versions 8.2 to 8.5 appear only in x64
        /// form.
        /// </summary>
        XDebugForPHP74x64 = 0x304012,

        XDebugForPHP80x64ForIISExpress = 0x700422,
        XDebugForPHP80x64 = 0x300422,

        XDebugForPHP84x64ForIISExpress = 0x704022,
        XDebugForPHP84x64 = 0x304022,

        XDebugForPHP83x64ForIISExpress = 0x702022,
        XDebugForPHP83x64 = 0x302022,

        XDebugForPHP70x64ForIISExpress = 0x700412,
        XDebugForPHP70x64 = 0x300412,

        XDebugForPHP82x64ForIISExpress = 0x701022,
        XDebugForPHP82x64 = 0x301022,

        XDebugForPHP81x64ForIISExpress = 0x700822,
        XDebugForPHP81x64 = 0x300822,

        XDebugForPHP71x64ForIISExpress = 0x700812,
        XDebugForPHP71x64 = 0x300812,

        XDebugForPHP72x64ForIISExpress = 0x701012,
        XDebugForPHP72x64 = 0x301012,

        XDebugForPHP73x64ForIISExpress = 0x702012,
        XDebugForPHP73x64 = 0x302012,

        XDebugForPHP85x64ForIISExpress = 0x708022,
        XDebugForPHP85x64 = 0x308022,


        /// <summary>
        /// Each underscore-prefixed entry is exactly 1 below the XDebug entry of the same version
        /// and flavour, e.g. _PHP81 at 0x200821 against XDebugForPHP81 at 0x200822.
        /// </summary>
        _PHP81ForIISExpress = 0x600821,
        _PHP81 = 0x200821,

        _PHP73x64ForIISExpress = 0x702011,
        _PHP73x64 = 0x302011,

        _PHP74x64ForIISExpress = 0x704011,
        _PHP74x64 = 0x304011,

        _PHP70ForIISExpress = 0x600411,
        _PHP70 = 0x200411,

        _PHP55ForIISExpress = 0x608009,
        _PHP55 = 0x208009,

        _PHP56ForIISExpress = 0x610009,
        _PHP56 = 0x210009,

        _PHP81x64ForIISExpress = 0x700821,
        _PHP81x64 = 0x300821,

        _PHP54ForIISExpress = 0x604009,
        _PHP54 = 0x204009,

        _PHP84x64ForIISExpress = 0x704021,
        _PHP84x64 = 0x304021,

        _PHP73ForIISExpress = 0x602011,
        _PHP73 = 0x202011,

        _PHP85x64ForIISExpress = 0x708021,
        _PHP85x64 = 0x308021,

        _PHP72ForIISExpress = 0x601011,
        _PHP72 = 0x201011,

        _PHP80x64ForIISExpress = 0x700421,
        _PHP80x64 = 0x300421,

        _PHP82x64ForIISExpress = 0x701021,
        _PHP82x64 = 0x301021,

        _PHP83x64ForIISExpress = 0x702021,
        _PHP83x64 = 0x302021,

        _PHP72x64ForIISExpress = 0x701011,
        _PHP72x64 = 0x301011,

        _PHP71ForIISExpress = 0x600811,
        _PHP71 = 0x200811,

        _PHP71x64ForIISExpress = 0x700811,
        _PHP71x64 = 0x300811,

        _PHP70x64ForIISExpress = 0x700411,
        _PHP70x64 = 0x300411,

        _PHP74ForIISExpress = 0x604011,
        _PHP74 = 0x204011,

        _PHP80ForIISExpress = 0x600421,
        _PHP80 = 0x200421,


        // Fixed IDs independent of PHP version
        IIS = 0x03,
        /// <summary>
        /// These small values stay far below the versioned ones, which all start at 0x200000 or
        /// more, so they cannot clash.
        /// </summary>
        IISExpress = 0x04,
        CGI = 0x05,

        // Names of the two servers in the WebPI product feed
        iis_web_server = IIS,
        /// <summary>
        /// An alias shares its target's value, so iis_web_server == IIS and Enum.Parse of either
        /// name gives 3, while ToString on 3 or 4 may return either name.
        /// </summary>
        IISExpress10 = IISExpress,
    }
}
