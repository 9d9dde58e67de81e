using System;

namespace Renvilia.PHP.WebPiFeed
{
    /// <summary>
    /// Install locations of the Renvilia WebPI feed packages.
    /// </summary>
    public static class WebPIRenviliaFeed
    {
        /// <summary>
        /// Returns the full path of a package's main file: php-cgi.exe for PHP, ext\php_xdebug.dll
        /// for Xdebug. 64-bit packages go under %ProgramW6432% on a 64-bit OS, the others under
        /// %ProgramFiles(x86)% there and under %ProgramFiles% on a 32-bit OS; IIS Express packages
        /// go to its own PHP folder.
        /// </summary>
        public static string GetProductInstalledPath(ProductIdFlags product)
        {
            string file;
            switch (product.GetProduct())
            {
                case ProductIdFlags.PHP: file = "php-cgi.exe"; break;
                case ProductIdFlags.XDebug: file = @"ext\php_xdebug.dll"; break;
                default: throw new ArgumentException($"Given product ID '{product}' is not a PHP or Xdebug package.", nameof(product));
            }

            var version = product.GetPhpVersion();
            string programFiles = !Environment.Is64BitOperatingSystem ? "%ProgramFiles%"
                : product.Is64Bit() ? "%ProgramW6432%" : "%ProgramFiles(x86)%";
            string folder = product.IsForIISExpress() ? @"IIS Express\PHP" : "PHP";

            return Environment.ExpandEnvironmentVariables($@"{programFiles}\{folder}\v{version.Major}.{version.Minor}\{file}");
        }
    }
}
