/*
 * Inspects a parsed php.ini to learn which Xdebug is configured and which port it listens on. Each
 * check first collects the zend extension entries whose name contains "xdebug" in any case,
 * expands environment variables in their paths and requires the file to exist. HasXdebug2 and
 * HasXdebug3 then read the product major version from the file itself. GetXdebugRemotePort relies
 * on HasXdebug2 to choose between the Xdebug 2 and Xdebug 3 port setting and its default.
 */
using System;
using System.Data;
using System.Linq;
using Renvilia.PHP.Nodes.Environments.Config;
using System.IO;
using System.Diagnostics;

namespace Renvilia.PHP.Nodes.Environments
{
    public static class PhpIniFileExtensions
    {
        /// <summary>
        /// Matches on a case-insensitive substring of Name, so any zend extension whose name merely
        /// contains "xdebug" is included, while other extension kinds are left out.
        /// </summary>
        static PHPIniExtension[] GetXdebugExtensions(this PHPIniFile phpini)
        {
            if (phpini == null) throw new ArgumentNullException(nameof(phpini));

            return phpini
                .Extensions
                .Where(ext => ext is PHPIniZendExtension && ext.Name.IndexOf("xdebug", StringComparison.OrdinalIgnoreCase) != -1)
                .ToArray();
        }

        /// <summary>
        /// Gets value determining whether PHP.ini configuration file
        /// contains xdebug extension and the xdebug assembly exists.
        /// </summary>
        public static bool HasXdebug(this PHPIniFile phpini)
        {
            if (phpini == null) throw new ArgumentNullException(nameof(phpini));

            var xdebugext = GetXdebugExtensions(phpini);
            if (xdebugext.Length != 0)
            {
                // Only this check requires the entry to be Enabled, and one enabled entry whose
                // expanded path exists is enough to return true.
                return xdebugext.Any(x => x.Enabled && File.Exists(Environment.ExpandEnvironmentVariables(x.GetTrimmedRawPath())));
            }

            return false;
        }

        /// <summary>
        /// Gets value determining whether PHP.ini configuration file
        /// contains xdebug extension and the xdebug assembly exists and it's version 2.
        /// </summary>
        public static bool HasXdebug2(this PHPIniFile phpini)
        {
            if (phpini == null) throw new ArgumentNullException(nameof(phpini));

            var xdebugext = GetXdebugExtensions(phpini);
            if (xdebugext.Length != 0)
            {
                return xdebugext.Any(xdebug =>
                {
                    string file = Environment.ExpandEnvironmentVariables(xdebug.GetTrimmedRawPath());
                    if (!File.Exists(file))
                    {
                        return false;
                    }

                    // Only a major version of exactly 2 counts; a file without version resources
                    // reports 0 and is rejected.
                    var info = FileVersionInfo.GetVersionInfo(file);
                    return
                        info != null &&
                        info.ProductMajorPart == 2;
                });
            }

            return false;
        }

        /// <summary>
        /// Gets value determining whether PHP.ini configuration file
        /// contains xdebug extension and the xdebug assembly exists and it's version 3.
        /// </summary>
        public static bool HasXdebug3(this PHPIniFile phpini)
        {
            if (phpini == null) throw new ArgumentNullException(nameof(phpini));

            var xdebugext = GetXdebugExtensions(phpini);
            if (xdebugext.Length != 0)
            {
                return xdebugext.Any(xdebug =>
                {
                    string file = Environment.ExpandEnvironmentVariables(xdebug.GetTrimmedRawPath());
                    if (!File.Exists(file))
                    {
                        return false;
                    }

                    // Uses >= 3, so later major versions are also treated as Xdebug 3.
                    var info = FileVersionInfo.GetVersionInfo(file);
                    return
                        info != null &&
                        info.ProductMajorPart >= 3;
                });
            }

            return false;
        }

        public static int GetXdebugRemotePort(this PHPIniFile phpini, out string optionname)
        {
            if (phpini == null) throw new ArgumentNullException(nameof(phpini));

            int result;
            // Anything other than a confirmed Xdebug 2, including no Xdebug at all, falls through
            // to xdebug.client_port with default 9003.
            if (HasXdebug2(phpini))
            {
                optionname = Constants.XDebugRemotePortSettingName;
                result = Constants.DefaultXDebugPort;
            }
            else
            {
                optionname = Constants.XDebug3RemotePortSettingName;
                result = Constants.DefaultXDebug3Port;
            }

            var phpiniport = phpini.GetSetting(optionname);
            // A configured value wins when its trimmed text parses as an integer, so
            // xdebug.client_port=9010 gives 9010. A missing or non-numeric value such as "auto"
            // falls back to 9003, or to 9000 for Xdebug 2.
            if (phpiniport != null && int.TryParse(phpiniport.GetTrimmedValue(), out var port))
            {
                return port;
            }

            return result;
        }
    }
}
