using System;

namespace Renvilia.PHP.WebPiFeed
{
    /// <summary>
    /// Flags of a <see cref="ProductIds"/> value; both enums share the bit layout, so a value casts
    /// either way unchanged.
    /// </summary>
    [Flags]
    public enum ProductIdFlags : int
    {
        None = 0,

        // Products (the low three bits)
        PHP = 0x1,
        XDebug = 0x2,
        IIS = 0x3,
        Products_Mask = 0x7,

        // Major version
        PHP5 = 0x08,
        PHP7 = 0x10,
        PHP8 = 0x20,
        PHPMajorVersions_Mask = PHP5 | PHP7 | PHP8,

        // Minor version is the single bit 0x400 << minor (bits 10 to 19).

        x64 = 0x100000,

        /// <summary>
        /// Set in every feed package.
        /// </summary>
        Valid = 0x200000,

        /// <summary>
        /// The package is for IIS Express.
        /// </summary>
        IISExpress = 0x400000,

        /// <summary>
        /// A development build provided outside the feed.
        /// </summary>
        Custom = 0x800000,
    }
}
