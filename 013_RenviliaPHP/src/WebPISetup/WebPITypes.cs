#pragma warning disable SA1602 // EnumerationItemsMustBeDocumented

using System;

namespace Renvilia.PHP.WebPISetup
{
	/// <summary>
	/// Defines flags of the product ID parameter. A product ID is a combination of atomic product properties
	/// that define one particular setup or component.
	/// </summary>
	[Flags]
	public enum ProductIdFlags : int
	{
		/// <summary>
		/// PHP product.
		/// </summary>
		Php = 0x1,

		/// <summary>
		/// Xdebug extension.
		/// </summary>
		Xdebug = 0x2,
		
		/// <summary>
		/// IIS according to a standard WebPi install path.
		/// </summary>
		Iis = 0x3,

		/// <summary>
		/// IIS Express installed to a standard WebPi install path.
		/// </summary>
		IisExpress = 0x4,

		/// <summary>
		/// PHP-CGI.exe binary.
		/// </summary>
		CGI = 0x5,

		/// <summary>
		/// Bitmask covering a product setup type bits.
		/// </summary>
		ProductMask = 0x7,

		/// <summary>
		/// Only v5.x supported.
		/// </summary>
		v5x = 0x8,

		/// <summary>
		/// Only v7.x supported.
		/// </summary>
		v7x = 0x10,

		/// <summary>
		/// Only v8.x supported.
		/// </summary>
		v8x = 0x20,

		/// <summary>
		/// Major version of PHP, v5, v7 or v8.
		/// </summary>
		PhpMajorVersionMask = v5x | v7x | v8x,

		/// <summary>
		/// PHP 5.4.
		/// </summary>
		v54 = 0x4000 | v5x,

		/// <summary>
		/// PHP 5.5.
		/// </summary>
		v55 = 0x8000 | v5x,

		/// <summary>
		/// PHP 5.6.
		/// </summary>
		v56 = 0x10000 | v5x,

		/// <summary>
		/// PHP 7.0.
		/// </summary>
		v70 = 0x400 | v7x,

		/// <summary>
		/// PHP 7.1.
		/// </summary>
		v71 = 0x800 | v7x,

		/// <summary>
		/// PHP 7.2.
		/// </summary>
		v72 = 0x1000 | v7x,

		/// <summary>
		/// PHP 7.3
		/// </summary>
		v73 = 0x2000 | v7x,

		/// <summary>
		/// PHP 7.4
		/// </summary>
		v74 = 0x4000 | v7x,

		/// <summary>
		/// PHP 8.0
		/// </summary>
		v80 = 0x400 | v8x,

		/// <summary>
		/// Bitmask covering a product minor version bits.
		/// </summary>
		PhpMinorVersionMask = 0xFFC00,

		/// <summary>
		/// 64 bit version of the product.
		/// </summary>
		Is64Bit = 0x100000,

		/// <summary>
		/// A custom debug adapter provided. Path is specified somewhere else.
		/// </summary>
		IsCustom = 0x200000,

		/// <summary>
		/// Indicates the product is for IIS Express.
		/// </summary>
		IsForIisExpress = 0x400000,
	}

	/// <summary>
	/// Represents individual product packages supported by the Renvilia WebPi Feed.
	/// </summary>
	public enum ProductIds : int
	{
		/// <summary>
		/// Xdebug extension for PHP 7.3 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP73ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v73 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.3 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP73 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v73),

		/// <summary>
		/// Xdebug extension for PHP 5.5 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP55ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v55 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 5.5 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP55 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v55),

		/// <summary>
		/// Xdebug extension for PHP 7.2 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP72ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v72 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.2 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP72 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v72),

		/// <summary>
		/// Xdebug extension for PHP 5.6 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP56ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v56 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 5.6 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP56 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v56),

		/// <summary>
		/// Xdebug extension for PHP 7.0 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP70ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v70 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.0 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP70 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v70),

		/// <summary>
		/// Xdebug extension for PHP 7.4 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP74ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v74 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.4 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP74 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v74),

		/// <summary>
		/// Xdebug extension for PHP 7.1 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP71ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v71 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.1 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP71 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v71),

		/// <summary>
		/// Xdebug extension for PHP 8.0 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP80ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v80 | ProductIdFlags.IsCustom | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 8.0 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP80 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v80 | ProductIdFlags.IsCustom),

		/// <summary>
		/// Xdebug extension for PHP 5.4 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP54ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v54 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 5.4 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP54 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v54),

		/// <summary>
		/// Xdebug extension for PHP 7.4x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP74x64ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v74 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.4x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP74x64 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v74 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// Xdebug extension for PHP 7.1x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP71x64ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v71 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.1x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP71x64 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v71 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// Xdebug extension for PHP 7.0x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP70x64ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v70 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.0x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP70x64 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v70 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// Xdebug extension for PHP 7.2x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP72x64ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v72 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.2x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP72x64 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v72 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// Xdebug extension for PHP 7.3x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP73x64ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v73 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 7.3x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP73x64 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v73 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// Xdebug extension for PHP 8.0x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP80x64ForIISExpress = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v80 | ProductIdFlags.Is64Bit | ProductIdFlags.IsCustom | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// Xdebug extension for PHP 8.0x64 downloaded to the src folder of the renvilia_tools extension.
		/// </summary>
		XDebugForPHP80x64 = (int)(ProductIdFlags.Xdebug | ProductIdFlags.v80 | ProductIdFlags.Is64Bit | ProductIdFlags.IsCustom),

		/// <summary>
		/// PHP to be installed on the machine. PHP v8.0.
		/// </summary>
		_PHP80x64ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v80 | ProductIdFlags.Is64Bit | ProductIdFlags.IsCustom | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v8.0.
		/// </summary>
		_PHP80x64 = (int)(ProductIdFlags.Php | ProductIdFlags.v80 | ProductIdFlags.Is64Bit | ProductIdFlags.IsCustom),

		/// <summary>
		/// PHP to be installed on the machine. PHP v8.0.
		/// </summary>
		_PHP80ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v80 | ProductIdFlags.IsCustom | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v8.0.
		/// </summary>
		_PHP80 = (int)(ProductIdFlags.Php | ProductIdFlags.v80 | ProductIdFlags.IsCustom),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.4.
		/// </summary>
		PHP74x64ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v74 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.4.
		/// </summary>
		PHP74x64 = (int)(ProductIdFlags.Php | ProductIdFlags.v74 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.1.
		/// </summary>
		PHP71x64ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v71 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.1.
		/// </summary>
		PHP71x64 = (int)(ProductIdFlags.Php | ProductIdFlags.v71 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.3.
		/// </summary>
		PHP73ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v73 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.3.
		/// </summary>
		PHP73 = (int)(ProductIdFlags.Php | ProductIdFlags.v73),

		/// <summary>
		/// PHP to be installed on the machine. PHP v5.5.
		/// </summary>
		PHP55ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v55 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v5.5.
		/// </summary>
		PHP55 = (int)(ProductIdFlags.Php | ProductIdFlags.v55),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.0.
		/// </summary>
		PHP70x64ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v70 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.0.
		/// </summary>
		PHP70x64 = (int)(ProductIdFlags.Php | ProductIdFlags.v70 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.2.
		/// </summary>
		PHP72ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v72 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.2.
		/// </summary>
		PHP72 = (int)(ProductIdFlags.Php | ProductIdFlags.v72),

		/// <summary>
		/// PHP to be installed on the machine. PHP v5.6.
		/// </summary>
		PHP56ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v56 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v5.6.
		/// </summary>
		PHP56 = (int)(ProductIdFlags.Php | ProductIdFlags.v56),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.2.
		/// </summary>
		PHP72x64ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v72 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.2.
		/// </summary>
		PHP72x64 = (int)(ProductIdFlags.Php | ProductIdFlags.v72 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.0.
		/// </summary>
		PHP70ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v70 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.0.
		/// </summary>
		PHP70 = (int)(ProductIdFlags.Php | ProductIdFlags.v70),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.3.
		/// </summary>
		PHP73x64ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v73 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.3.
		/// </summary>
		PHP73x64 = (int)(ProductIdFlags.Php | ProductIdFlags.v73 | ProductIdFlags.Is64Bit),

		/// <summary>
		/// PHP to be installed on the machine. PHP v5.4.
		/// </summary>
		PHP54ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v54 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v5.4.
		/// </summary>
		PHP54 = (int)(ProductIdFlags.Php | ProductIdFlags.v54),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.4.
		/// </summary>
		PHP74ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v74 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.4.
		/// </summary>
		PHP74 = (int)(ProductIdFlags.Php | ProductIdFlags.v74),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.1.
		/// </summary>
		PHP71ForIISExpress = (int)(ProductIdFlags.Php | ProductIdFlags.v71 | ProductIdFlags.IsForIisExpress),

		/// <summary>
		/// PHP to be installed on the machine. PHP v7.1.
		/// </summary>
		PHP71 = (int)(ProductIdFlags.Php | ProductIdFlags.v71),

		/// <summary>
		/// IIS bundled with Windows.
		/// </summary>
		IIS = ProductIdFlags.Iis,

		/// <summary>
		/// IIS Express bundled with VS.
		/// </summary>
		IISExpress = ProductIdFlags.IisExpress,

		/// <summary>
		/// Each ProductIds value is the integer of a ProductIdFlags combination, so a value can be
		/// cast either way without change. For example, PHP73x64 is Php 0x1, plus v73 0x2010, plus
		/// Is64Bit 0x100000, which gives 0x102011. GetProductInstalledPath depends on this in its
		/// case labels, and GetSupportedXdebugVersionForPHP reads the version bits from the same
		/// number. IIS, IISExpress and CGI hold only setup type values inside ProductMask 0x7 and
		/// no version bits. So the Xdebug lookup throws for them, and the path lookup has no case
		/// for them. A new package ID must be a combination not used by any other entry. The PHP
		/// and Xdebug entries each set their own setup bit, so they never clash. A new entry also
		/// needs matching cases in both methods, or those methods throw for it.
		/// </summary>
		CGI = ProductIdFlags.CGI,
	}
}
