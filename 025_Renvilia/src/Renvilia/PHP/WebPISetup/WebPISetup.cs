using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Renvilia.PHP.WebPISetup
{
    public static class WebPIRenviliaFeed
    {
        public enum ProductIds
        {
            ///<summary>XDebug for PHP 5.4 NTS-VC9 (IIS and Visual Studio)</summary>
            XDebugForPHP54 = ProductIdFlags.Xdebug | ProductIdFlags.v54,

            ///<summary>XDebug for PHP 5.5 NTS-VC11 (IIS and Visual Studio)</summary>
            XDebugForPHP55 = ProductIdFlags.Xdebug | ProductIdFlags.v55,

            ///<summary>XDebug for PHP 5.6 NTS-VC11 (IIS and Visual Studio)</summary>
            XDebugForPHP56 = ProductIdFlags.Xdebug | ProductIdFlags.v56,

            ///<summary>XDebug for PHP 7.0 NTS-VC15 (IIS and Visual Studio)</summary>
            XDebugForPHP70 = ProductIdFlags.Xdebug | ProductIdFlags.v70,

            ///<summary>XDebug for PHP 7.1 NTS-VC14 (IIS and Visual Studio)</summary>
            XDebugForPHP71 = ProductIdFlags.Xdebug | ProductIdFlags.v71,

            ///<summary>XDebug for PHP 7.2 NTS-VC15 (IIS and Visual Studio)</summary>
            XDebugForPHP72 = ProductIdFlags.Xdebug | ProductIdFlags.v72,

            ///<summary>XDebug for PHP 7.3 NTS-VC15 (IIS and Visual Studio)</summary>
            XDebugForPHP73 = ProductIdFlags.Xdebug | ProductIdFlags.v73,

            ///<summary>XDebug for PHP 7.4 NTS-VC15 (IIS and Visual Studio)</summary>
            XDebugForPHP74 = ProductIdFlags.Xdebug | ProductIdFlags.v74,

            ///<summary>XDebug for PHP 8.0 x86 (IIS and Visual Studio)</summary>
            XDebugForPHP80 = ProductIdFlags.Xdebug | ProductIdFlags.v80,

            ///<summary>XDebug for PHP 7.2 x64 NTS-VC15 (IIS and Visual Studio)</summary>
            XDebugForPHP72x64 = ProductIdFlags.Xdebug | ProductIdFlags.v72 | ProductIdFlags.Is64Bit,

            ///<summary>XDebug for PHP 7.3 x64 NTS-VC15 (IIS and Visual Studio)</summary>
            XDebugForPHP73x64 = ProductIdFlags.Xdebug | ProductIdFlags.v73 | ProductIdFlags.Is64Bit,

            ///<summary>XDebug for PHP 7.4 x64 NTS-VC15 (IIS and Visual Studio)</summary>
            XDebugForPHP74x64 = ProductIdFlags.Xdebug | ProductIdFlags.v74 | ProductIdFlags.Is64Bit,

            ///<summary>XDebug for PHP 8.0 x64 (IIS and Visual Studio)</summary>
            XDebugForPHP80x64 = ProductIdFlags.Xdebug | ProductIdFlags.v80 | ProductIdFlags.Is64Bit,

            ///<summary>XDebug for PHP 5.4 NTS-VC9 (IIS Express)</summary>
            XDebugForPHP54ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v54 | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 5.5 NTS-VC11 (IIS Express)</summary>
            XDebugForPHP55ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v55 | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 5.6 NTS-VC11 (IIS Express)</summary>
            XDebugForPHP56ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v56 | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 7.0 NTS-VC15 (IIS Express)</summary>
            XDebugForPHP70ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v70 | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 7.1 NTS-VC14 (IIS Express)</summary>
            XDebugForPHP71ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v71 | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 7.2 NTS-VC15 (IIS Express)</summary>
            XDebugForPHP72ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v72 | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 7.3 NTS-VC15 (IIS Express)</summary>
            XDebugForPHP73ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v73 | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 7.4 NTS-VC15 (IIS Express)</summary>
            XDebugForPHP74ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v74 | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 8.0 x86 (IIS Express)</summary>
            XDebugForPHP80ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v80 | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 7.2 x64 NTS-VC15 (IIS Express)</summary>
            XDebugForPHP72x64ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v72 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 7.3 x64 NTS-VC15 (IIS Express)</summary>
            XDebugForPHP73x64ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v73 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 7.4 x64 NTS-VC15 (IIS Express)</summary>
            XDebugForPHP74x64ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v74 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress,

            ///<summary>XDebug for PHP 8.0 x64 (IIS Express)</summary>
            XDebugForPHP80x64ForIISExpress = ProductIdFlags.Xdebug | ProductIdFlags.v80 | ProductIdFlags.Is64Bit | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 5.4 (IIS and Visual Studio)</summary>
            PHP54 = ProductIdFlags.Php | ProductIdFlags.v54,

            ///<summary>PHP 5.5 (IIS and Visual Studio)</summary>
            PHP55 = ProductIdFlags.Php | ProductIdFlags.v55,

            ///<summary>PHP 5.6 (IIS and Visual Studio)</summary>
            PHP56 = ProductIdFlags.Php | ProductIdFlags.v56,

            ///<summary>PHP 7.0 (IIS and Visual Studio)</summary>
            PHP70 = ProductIdFlags.Php | ProductIdFlags.v70,

            ///<summary>PHP 7.1 (IIS and Visual Studio)</summary>
            PHP71 = ProductIdFlags.Php | ProductIdFlags.v71,

            ///<summary>PHP 7.2 (IIS and Visual Studio)</summary>
            PHP72 = ProductIdFlags.Php | ProductIdFlags.v72,

            ///<summary>PHP 7.3 (IIS and Visual Studio)</summary>
            PHP73 = ProductIdFlags.Php | ProductIdFlags.v73,

            ///<summary>PHP 7.4 (IIS and Visual Studio)</summary>
            PHP74 = ProductIdFlags.Php | ProductIdFlags.v74,

            ///<summary>PHP 8.0 x86 (IIS and Visual Studio)</summary>
            _PHP80 = ProductIdFlags.Php | ProductIdFlags.v80 | ProductIdFlags.IsCustom,

            ///<summary>PHP 7.2 x64 (IIS and Visual Studio)</summary>
            PHP72x64 = ProductIdFlags.Php | ProductIdFlags.Is64Bit | ProductIdFlags.v72,

            ///<summary>PHP 7.3 x64 (IIS and Visual Studio)</summary>
            PHP73x64 = ProductIdFlags.Php | ProductIdFlags.Is64Bit | ProductIdFlags.v73,

            ///<summary>PHP 7.4 x64 (IIS and Visual Studio)</summary>
            PHP74x64 = ProductIdFlags.Php | ProductIdFlags.Is64Bit | ProductIdFlags.v74,

            ///<summary>PHP 8.0 x64 (IIS and Visual Studio)</summary>
            _PHP80x64 = ProductIdFlags.Php | ProductIdFlags.Is64Bit | ProductIdFlags.v80 | ProductIdFlags.IsCustom,

            ///<summary>PHP 5.4 (IIS Express)</summary>
            PHP54ForIISExpress = ProductIdFlags.Php | ProductIdFlags.v54 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 5.5 (IIS Express)</summary>
            PHP55ForIISExpress = ProductIdFlags.Php | ProductIdFlags.v55 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 5.6 (IIS Express)</summary>
            PHP56ForIISExpress = ProductIdFlags.Php | ProductIdFlags.v56 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 7.0 (IIS Express)</summary>
            PHP70ForIISExpress = ProductIdFlags.Php | ProductIdFlags.v70 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 7.1 (IIS Express)</summary>
            PHP71ForIISExpress = ProductIdFlags.Php | ProductIdFlags.v71 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 7.2 (IIS Express)</summary>
            PHP72ForIISExpress = ProductIdFlags.Php | ProductIdFlags.v72 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 7.3 (IIS Express)</summary>
            PHP73ForIISExpress = ProductIdFlags.Php | ProductIdFlags.v73 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 7.4 (IIS Express)</summary>
            PHP74ForIISExpress = ProductIdFlags.Php | ProductIdFlags.v74 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 8.0 x86 (IIS Express)</summary>
            _PHP80ForIISExpress = ProductIdFlags.Php | ProductIdFlags.v80 | ProductIdFlags.IsCustom | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 7.2 x64 (IIS Express)</summary>
            PHP72x64ForIISExpress = ProductIdFlags.Php | ProductIdFlags.Is64Bit | ProductIdFlags.v72 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 7.3 x64 (IIS Express)</summary>
            PHP73x64ForIISExpress = ProductIdFlags.Php | ProductIdFlags.Is64Bit | ProductIdFlags.v73 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 7.4 x64 (IIS Express)</summary>
            PHP74x64ForIISExpress = ProductIdFlags.Php | ProductIdFlags.Is64Bit | ProductIdFlags.v74 | ProductIdFlags.IsForIisExpress,

            ///<summary>PHP 8.0 x64 (IIS Express)</summary>
            _PHP80x64ForIISExpress = ProductIdFlags.Php | ProductIdFlags.Is64Bit | ProductIdFlags.v80 | ProductIdFlags.IsCustom | ProductIdFlags.IsForIisExpress,

            ///<summary>IIS Manager</summary>
            IIS = ProductIdFlags.Iis,

            ///<summary>IIS Express</summary>
            IISExpress = ProductIdFlags.IisExpress,

            ///<summary>CGI</summary>
            CGI = ProductIdFlags.CGI,
        };

        /// <summary>
        /// Actual public WebPI feed URL.
        /// </summary>
        public const string RenviliaFeedUrl = "https://api.vendor.example/webpi/3.0/webproducts.xml";

        public static Version XdebugVersion241 = new Version(2, 4, 1);// latest version supporting PHP 5.4
        public static Version XdebugVersion25 = new Version(2, 5, 5);// latest version supporting PHP 5.5-5.6
        public static Version XdebugVersion261 = new Version(2, 6, 1);// latest version supporting PHP 7.0
        public static Version XdebugVersion272 = new Version(2, 7, 2);
        public static Version XdebugVersion298 = new Version(2, 9, 8);// used for PHP 7.1
        public static Version XdebugVersion303 = new Version(3, 0, 3);// used for PHP 7.2 and newer

        /// <summary>
        /// Gets version of Xdebug which is supported for given PHP version by Xdebug specification.
        /// </summary>
        public static Version GetSupportedXdebugVersionForPHP(ProductIdFlags product)
        {
            switch (product & (ProductIdFlags.PhpMajorVersionMask | ProductIdFlags.PhpMinorVersionMask))
            {
                case ProductIdFlags.v54: return XdebugVersion241;// v5.4.x
                case ProductIdFlags.v55:
                case ProductIdFlags.v56: return XdebugVersion25;
                case ProductIdFlags.v70: return XdebugVersion261;
                case ProductIdFlags.v71: return XdebugVersion298;
                case ProductIdFlags.v72:
                case ProductIdFlags.v73:
                case ProductIdFlags.v74:
                case ProductIdFlags.v80: return XdebugVersion303;
                default: // let user decide, it's a Custom version
                    return XdebugVersion303; // latest
            }
        }

        /// <summary>
        /// Gets the file path which is expected for given product to be installed at.
        /// </summary>
        public static string GetProductInstalledPath(ProductIds productId)
        {
            return GetProductInstalledPath((ProductIdFlags)productId);
        }

        /// <summary>
        /// Gets the file path which is expected for given product to be installed at.
        /// </summary>
        public static string GetProductInstalledPath(ProductIdFlags flags)
        {
            // https://docs.microsoft.com/en-us/windows/desktop/WinProg64/file-system-redirector
            // Always use specified ProgramFilesApplicationData folder instead of .is64BitOperatingSystem()
            string programFilesApplicationData = flags.Is64Bit()
                ? Environment.GetEnvironmentVariable("ProgramW6432")
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            // should be available by default
            if (string.IsNullOrEmpty(programFilesApplicationData))
            {
                programFilesApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }

            string exepath = "";
            if (flags.IsForIISExpress())
            {
                exepath = @"IIS Express\";
            }

            if (flags.IsCustom())
            {
                // other
            }

            switch (flags.GetProduct())
            {
                case ProductIdFlags.Php:
                    exepath += $@"PHP\v{flags.GetPhpMajorVersion()}.{flags.GetPhpMinorVersion()}\php-cgi.exe"; // "php-cgi.exe" should be most robust way how to identify correct directory with PHP
                    break;
                case ProductIdFlags.Xdebug:
                    exepath += $@"PHP\v{flags.GetPhpMajorVersion()}.{flags.GetPhpMinorVersion()}\ext\php_xdebug.dll";
                    break;
                case ProductIdFlags.IisExpress:
                    exepath = @"IIS Express\iisexpress.exe";
                    break;
            }

            if (exepath.Length == 0)
            {
                throw new ArgumentException($"Given product ID '{(ProductIds)flags}' is not valid");
            }

            return Path.Combine(programFilesApplicationData, exepath);
        }

        /// <summary>
        /// Downloads WebPI product installer and launches installation of given product.
        /// </summary>
        public static int InstallProductFromWebPI(ProductIds productId, Action<bool> installed, bool waitForExit)
        {
            return WebPIHelper.InstallProductFromWebPI(RenviliaFeedUrl, productId.ToString(), installed, waitForExit, null);
        }

        /// <summary>
        /// Downloads and installs given product from the WebPI feed.
        /// </summary>
        /// <returns>Async task which completes with proccess return value.</returns>
        public static Task<WebPiCmdReturnCodes> InstallProductFromWebPIAsync(ProductIdFlags productId, string logPath, IWebPILogger logger)
        {
            return InstallProductFromWebPIAsync((ProductIds)productId, logPath, logger);
        }

        /// <summary>
        /// Downloads and installs given product from the WebPI feed.
        /// </summary>
        /// <returns>Async task which completes with proccess return value.</returns>
        public async static Task<WebPiCmdReturnCodes> InstallProductFromWebPIAsync(ProductIds productId, string logPath, IWebPILogger logger)
        {
            return await WebPIHelper.InstallProductFromWebPIAsync(RenviliaFeedUrl, productId.GetString(), logPath, logger);
        }
    }

    public enum ProductIdFlags
    {
        Php = 1,
        Xdebug = 2,
        Iis = 3,
        IisExpress = 4,
        CGI = 5,
        ProductMask = 7,

        v5x = 1 << 3,
        v7x = 1 << 4,
        v8x = 1 << 5,
        PhpMajorVersionMask = v5x | v7x | v8x,

        v54 = v5x | (1 << 14),
        v55 = v5x | (1 << 15),
        v56 = v5x | (1 << 16),
        v70 = v7x | (1 << 10),
        v71 = v7x | (1 << 11),
        v72 = v7x | (1 << 12),
        v73 = v7x | (1 << 13),
        v74 = v7x | (1 << 14),
        v80 = v8x | (1 << 10),
        PhpMinorVersionMask = 0x3FF << 10,

        Is64Bit = 1 << 20,
        IsCustom = 1 << 21,
        IsForIisExpress = 1 << 22,
    }
}
