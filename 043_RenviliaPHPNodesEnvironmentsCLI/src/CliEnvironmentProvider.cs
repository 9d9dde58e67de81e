/*
 * Finds php.exe installations on Windows and exposes each as a CLI PHP environment for a project.
 * ProbePhpPaths lazily yields candidate directories: folders under C:\ matching fixed patterns,
 * then PHPRC, then PATH entries containing "php". GetPhpExePaths appends php.exe, keeps existing
 * files and drops case-insensitive duplicates, and GetEnvironments wraps each in a CliEnvironment.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    /// <summary>
    /// Discovers CLI PHP environments.
    /// </summary>
    [Export(typeof(IPhpEnvironmentProvider))]
    internal class CliEnvironmentProvider : IPhpEnvironmentProvider
    {
        /// <summary>
        /// Probe C:\ paths to locate PHP installed.
        /// </summary>
        static IEnumerable<string> ProbePhpPaths()
        {
            // Each pattern is resolved relative to C:\ without recursion; "Program Files\PHP\v*"
            // lists folders starting with "v" inside C:\Program Files\PHP.
            foreach (var expr in
                new[] { @"php*", @"Program Files\PHP*", @"Program Files (x86)\PHP*", @"Program Files\PHP\v*", @"Program Files (x86)\PHP\v*" })
            {
                // resolve dirs
                string[] php_subdirs = null;

                // A failed search, such as a missing folder or denied access, is swallowed so
                // later patterns and sources are still probed.
                try
                {
                    php_subdirs = System.IO.Directory.GetDirectories(@"C:\", expr);
                }
                catch
                {
                }

                // yield
                if (php_subdirs != null)
                {
                    foreach (var dir in php_subdirs)
                    {
                        yield return dir;
                    }
                }
            }

            // **LIMIT** of how much time we want to spend to find php.exe,
            // >only hard-coded paths at C:\ allowed<

            // PHPRC environment variable
            string phpenvvar = null;
            try { phpenvvar = Environment.GetEnvironmentVariable("PHPRC"); } catch { }   // reading %PHPRC% may fail

            if (phpenvvar != null)
            {
                yield return phpenvvar;
            }

            // PATH
            string pathvar = null;
            try { pathvar = Environment.GetEnvironmentVariable("PATH"); } catch { }

            if (pathvar != null && pathvar.IndexOf("php", StringComparison.InvariantCultureIgnoreCase) >= 0)  // some people have php in PATH
            {
                // Entries without "php" are skipped, so "C:\tools\php8" is kept but
                // "C:\php-like\bin" would also pass.
                var pathitems = pathvar.Split(';').Where(p => p.IndexOf("php", StringComparison.CurrentCultureIgnoreCase) >= 0);
                foreach (var path in pathitems)
                {
                    yield return path;
                }
            }
        }

        public const string PhpExe = "php.exe";

        private static IEnumerable<string> GetPhpExePaths()
        {
            // Duplicates differing only in case, such as one path found by the C:\ scan and again
            // via PATH, yield one environment.
            return ProbePhpPaths().Select(path => Path.Combine(path, PhpExe)).Where(phpexe => File.Exists(phpexe)).Distinct(StringComparer.InvariantCultureIgnoreCase);
        }

        public IEnumerable<IPhpEnvironment> GetEnvironments(IProject project)
        {
            // Enumeration is lazy, so every call re-probes the file system.
            foreach (var p in GetPhpExePaths())
                yield return new CliEnvironment(project, p);
        }
    }
}
