/*
 * Offers the globally configured PHP interpreter as a project's default environment. Console
 * projects get the CLI host and every other project the built-in web server host, both pointing at
 * the same php.exe and version.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using System.IO;
using System.Diagnostics;
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.Environments.Config;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
	[Export(typeof(IDefaultPhpEnvironmentProvider))]
	[Name("DefaultPhpInterpreter")]
	[Order(Before = "Default")]
	class DefaultPhpInterpreterProvider : IDefaultPhpEnvironmentProvider
	{
        public PhpEnvironmentId? GetDefaultId(IProjectFolder folder)
        {
            if (folder == null)
                return null;

            var interpreter = EnvironmentProvider.TryGetDefaultPhpInterpreter();
            // The global setting is treated as a folder; php.exe is looked up inside it.
            if (interpreter != null && Directory.Exists(interpreter))
            {
                try
                {
                    var php_exe_path = Path.Combine(interpreter, EnvironmentProvider.PhpExe);
                    var version = PhpVersion.ParseVersion(FileVersionInfo.GetVersionInfo(php_exe_path).ProductVersion);
                    // OutputType is compared ignoring case, so "Console" yields the CLI id; any
                    // other value, including none, yields the PHPDev id.
                    return string.Equals(folder.Settings.GetProperty<string>(new PropertyKey<string>("OutputType")), "console", StringComparison.OrdinalIgnoreCase)
                        ? new PhpEnvironmentId(EnvironmentType.CLI, ProjectProperties.KnownHost.CLI, "PHP", version, php_exe_path)
                        : new PhpEnvironmentId(EnvironmentType.PHPDev, ProjectProperties.KnownHost.PHPDev, "PHP", version, php_exe_path);
                }
                catch (Exception e)
                {
                    // Any failure while reading the version is recorded and the method falls
                    // through to null, meaning no default.
                    TrackHelpers.TrackException(e);//Access check failure - for files on another machine
                }
            }

            return null;
        }
	}
}
