/*
 * Finds PHP interpreters on the machine and exposes them both as executables and as CLI and
 * built-in-web-server environments for a project. Discovery starts in ProbePhpPaths, which lists
 * candidate folders from fixed drive locations, the XAMPP registry entry, PHPRC, PATH and the
 * globally configured interpreters. GetPhpExePaths turns those folders into distinct php.exe paths
 * that exist. Builds from the WebPI feed for IIS Express are listed before the probed ones, so
 * when both point at the same php.exe the feed-backed entry is the one kept.
 */
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Nodes.Environments.Config;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Renvilia.PHP.WebPiFeed;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    [Export(typeof(IPhpEnvironmentProvider))]
    [Export(typeof(IPhpExecutableProvider))]
    class EnvironmentProvider : IPhpEnvironmentProvider, IPhpExecutableProvider
    {
        #region Helpers

        public const string PhpExe = "php.exe";

        /// <summary>
        /// Null when the options service is unavailable.
        /// </summary>
        public static string TryGetDefaultPhpInterpreter()
        {
            var phpOptionsService = Services.PhpOptionsService;
            return phpOptionsService?.GlobalPhpExecutable;
        }

        static bool TryGetEnvironmentVariable(string variable, out string value)
        {
            try
            {
                value = Environment.GetEnvironmentVariable(variable);
            }
            catch
            {
                value = null;
            }

            // True only for a non-empty value; any exception while reading is swallowed and
            // reported as not found.
            return string.IsNullOrEmpty(value) == false;
        }

        public static string[] GetInterpretersArray()
        {
            var phpOptionsService = Services.PhpOptionsService;
            // An empty array when the service or its list is missing, so callers can always
            // enumerate.
            return phpOptionsService?.GlobalPhpExecutables ?? new string[] { };
        }

        /// <summary>
        /// Gets the path to the XAMPP installation, if it is present on this machine.
        /// </summary>
        static bool TryGetXamppHome(out string xampp_home)
        {
            // On a 64-bit OS the 64-bit registry view is opened explicitly, so the key is found
            // whether this process runs as 32- or 64-bit.
            using (var hklm = Environment.Is64BitOperatingSystem
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : Microsoft.Win32.Registry.LocalMachine)
            using (var key = hklm.OpenSubKey(@"SOFTWARE\xampp"))
            {
                // A missing key or a non-string value gives null and thus false.
                xampp_home = key?.GetValue("Install_Dir") as string;
                return xampp_home != null;
            }
        }

        static IEnumerable<string> ProbePhpPaths(string basepath)
        {
            // A missing base folder yields nothing rather than throwing.
            if (string.IsNullOrEmpty(basepath) || !Directory.Exists(basepath))
                yield break;

            var dirpath = Path.Combine(basepath, "PHP");    // "[base]\PHP" dir
            if (Directory.Exists(dirpath))
            {
                // If [base]\PHP holds php.exe itself it is the candidate; otherwise each of its
                // subfolders is, e.g. C:\PHP\7.4 and C:\PHP\8.1.
                if (File.Exists(Path.Combine(dirpath, PhpExe)))
                {
                    // [base]/PHP/php.exe
                    yield return dirpath;
                }
                else
                {
                    // [base]/PHP/*
                    foreach (var dir in Directory.GetDirectories(dirpath))
                        yield return dir;
                }
            }

            // [base]/PHP*
            foreach (var dir in Directory.GetDirectories(basepath, "PHP*"))
            {
                // [base]\PHP also matches PHP* and is yielded again; the consumers deduplicate by
                // exe path.
                yield return dir;
            }
        }

        static IEnumerable<string> ProbePhpPaths()
        {
            // Fixed roots are probed first, in this order.
            foreach (var bp in new[] { @"C:\", @"C:\Program Files\", @"C:\Program Files (x86)\" })
                foreach (var p in ProbePhpPaths(bp))
                    yield return p;

            if (TryGetXamppHome(out var xampp_home))
            {
                string xampp_php = null;
                try
                {
                    xampp_php = Path.Combine(xampp_home, "php");
                }
                catch
                {
                }
                // Yields null if combining failed; consumers skip null or empty entries.
                yield return xampp_php;
            }

            // PHPRC is used as a folder candidate.
            if (TryGetEnvironmentVariable("PHPRC", out var phprc))
                yield return phprc;

            // PATH environment variable, matching a whole path with "php" anywhere in there
            if (TryGetEnvironmentVariable("PATH", out var path))
            {
                // whether path contains "php" at all
                if (path?.IndexOf("php", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    // Each PATH entry containing php counts, e.g. C:\Windows;C:\php8;D:\tools
                    // yields only C:\php8.
                    var path_vars = path.Split(';').Where(p => p.IndexOf("php", StringComparison.CurrentCultureIgnoreCase) >= 0);
                    foreach (var p in path_vars)
                        yield return p;
                }
            }

            // The globally configured interpreters come last.
            foreach (var p in GetInterpretersArray())
            {
                yield return p;
            }
        }

        static IEnumerable<string> GetPhpExePaths()
        {
            var existing = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var p in ProbePhpPaths())
            {
                if (!string.IsNullOrEmpty(p))
                {
                    var exe = Path.Combine(p, PhpExe);
                    // Add runs before File.Exists, so a folder probed twice is checked on disk
                    // once; paths are compared ignoring case.
                    if (existing.Add(exe) && File.Exists(exe))
                    {
                        yield return exe;
                    }
                }
            }
        }

        static IEnumerable<CliEnvironment> GetControlledEnvironments(IProjectFolder project)
        {
            // CLI php.exe

            var supported_versions = WebPIIConfiguration.GetSupportedProductVersions(ProductIdFlags.IISExpress);
            foreach (var productVersion in supported_versions)
            {
                if (productVersion.IsForIISExpress())
                {
                    // 64-bit builds are offered only on a 64-bit OS; 32-bit builds always are.
                    if (Environment.Is64BitOperatingSystem || !productVersion.Is64Bit())    // can use 64bit only on 64bit machine
                        yield return new WebPICliEnvironment(project, new WebPIIConfiguration(productVersion));
                }
            }
        }

        static IEnumerable<CliEnvironment> GetUserCliEnvironments(IProjectFolder project)
        {
            // php exe
            foreach (var e in GetPhpExePaths())
            {
                yield return new CliEnvironment(project, e);
            }
        }

        /// <summary>
        /// Distinct keeps the first occurrence, so a feed-backed environment wins over a probed one
        /// with the same php.exe.
        /// </summary>
        static IEnumerable<CliEnvironment> GetAllEnvironments(IProjectFolder project) => GetControlledEnvironments(project).Concat(GetUserCliEnvironments(project)).Distinct(new CliEnvPathComparer());

        #endregion

        #region IPhpExecutableProvider

        public IEnumerable<PhpExecutable> GetExecutables()
        {
            // HashSet.Add never replaces, so IIS Express entries added first take precedence over
            // the same path found by probing.
            var lst = new HashSet<PhpExecutable>(new PhpExeComparer());

            // IIS Express
            foreach (var f in WebPIIConfiguration.GetSupportedProductVersions(ProductIdFlags.IISExpress))
            {
                if (f.IsForIISExpress())
                {
                    var php_exe_path = Path.Combine(Path.GetDirectoryName(WebPIRenviliaFeed.GetProductInstalledPath(f)), PhpExe);

                    // The existence flag comes from disk because a feed product may not be
                    // installed; non-development builds are marked preferred.
                    lst.Add(new PhpExecutable(php_exe_path, f.GetPhpVersion(), File.Exists(php_exe_path), f.Is64Bit(), isPreferred: !f.IsDevelopment(), isDevelopment: f.IsDevelopment()));
                }
            }

            // user defined CLI
            foreach (var p in ProbePhpPaths())
            {
                if (!string.IsNullOrEmpty(p))
                {
                    var php_exe_path = Path.Combine(p, PhpExe);
                    if (File.Exists(php_exe_path))
                    {
                        var is64Bit = PhpVersion.Is64Bit(php_exe_path);
                        var version = PhpVersion.ProductVersion(FileVersionInfo.GetVersionInfo(php_exe_path));

                        // Probed executables always exist here and are marked neither preferred
                        // nor development.
                        lst.Add(new PhpExecutable(php_exe_path, version, true, is64Bit, false, false));
                    }
                }
            }

            // finally, filter according to 32/64 bit
            return lst.Where(p => Environment.Is64BitOperatingSystem || !p.Is64Bit);
        }

        /// <summary>
        /// Comparer for <see cref="CliEnvironment"/>.
        /// </summary>
        sealed class CliEnvPathComparer : IEqualityComparer<CliEnvironment>
        {
            public bool Equals(CliEnvironment x, CliEnvironment y) => StringComparer.InvariantCultureIgnoreCase.Equals(x.RuntimePath, y.RuntimePath);

            /// <summary>
            /// A null path hashes as an empty string.
            /// </summary>
            public int GetHashCode(CliEnvironment obj) => StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.RuntimePath ?? string.Empty);
        }

        /// <summary>
        /// Comparer for <see cref="PhpExecutable"/>.
        /// </summary>
        sealed class PhpExeComparer : IEqualityComparer<PhpExecutable>
        {
            public bool Equals(PhpExecutable x, PhpExecutable y) => StringComparer.InvariantCultureIgnoreCase.Equals(x.ExecutablePath, y.ExecutablePath);

            public int GetHashCode(PhpExecutable obj) => StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.ExecutablePath);
        }


        #endregion

        #region IPhpEnvironmentProvider

        public IEnumerable<PhpHostEnvironments> GetHosts(IProjectFolder folder)
        {
            // Both lists are built inside the factory delegates, so nothing is probed until a
            // caller invokes one, and each call probes again.
            yield return new PhpHostEnvironments(
                ProjectProperties.KnownHost.CLI,
                async () => GetAllEnvironments(folder)
            );
            // Only interpreters at or above PhpDevEnvironment.MinPhpVersion are wrapped as
            // built-in web server environments.
            yield return new PhpHostEnvironments(
                ProjectProperties.KnownHost.PHPDev,
                async () => GetAllEnvironments(folder).Where(cli => cli.RuntimeVersion >= PhpDevEnvironment.MinPhpVersion).Select(x => new PhpDevEnvironment(x)),
                "Built-in Web Server"
                );
        }

        #endregion
    }
}
