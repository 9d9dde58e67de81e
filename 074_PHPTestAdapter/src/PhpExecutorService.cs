/*
 * Builds PHP testing configurations from the projects of the Visual Studio solution this process
 * was started for, and hands test cases out among them. The private GetConfigs walks every
 * solution project and keeps only those that report both a PHP executable path and a project home.
 * The public overload then gives each test to the config whose working directory is the longest
 * case-insensitive prefix of the test's file path. It returns only configs that received at least
 * one test. AttachDebugger uses the same command-line lookup of the host application to attach to
 * a given process.
 */
namespace PHP.TestAdapter {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Microsoft.VisualStudio.TestPlatform.ObjectModel;

    /// <summary>
    /// This service resolves PHP testing configurations from the solution and attaches the debugger.
    /// </summary>
    internal sealed class PhpExecutorService {
        public bool AttachDebugger(Process process) {
            using (var vsApp = VisualStudioApp.FromCommandLineArgs(Environment.GetCommandLineArgs())) {
                return vsApp.AttachToProcess(process);
            }
        }
        
        static PhpTestingConfig[] GetConfigs(bool debug) {
            var configs = new List<PhpTestingConfig>();

            using (var vsApp = VisualStudioApp.FromCommandLineArgs(Environment.GetCommandLineArgs())) {

                var dte = vsApp.DTE;
                var projects = dte.Solution.Projects;
                var projectCount = projects.Count;

                // We don't do anything in parallel here, because we would need to marshal 
                // ProjectProperties objects here anyway, and setting them - as it seems - is
                // not threadsafe.
                for (int i = 1; i <= projectCount; ++i) {
                    // DTE Projects collections are 1-based, hence the loop from 1 to projectCount
                    // inclusive.
                    var project = projects.Item(i);
                    var phpExePath = VSProjectExtensions.GetProjectPhpExePath(project.Properties);
                    var projectHome = VSProjectExtensions.GetProjectHome(project.Properties);
                    // -1 records that no debug server process is looked up when not debugging.
                    var pid = debug ? VSProjectExtensions.GetDebugServerProcessId(project.Properties) : -1;

                    // The appended separator keeps prefix matching on directory boundaries:
                    // C:\proj\ does not match C:\project2\a.php, whereas C:\proj would.
                    if (phpExePath != null && projectHome != null) {
                        // if working dir does not end with a trailing slash, do it:
                        if (projectHome[projectHome.Length - 1] != Path.DirectorySeparatorChar)
                            projectHome += Path.DirectorySeparatorChar;

                        configs.Add(new PhpTestingConfig {
                            PhpExePath = phpExePath,
                            WorkingDirectory = projectHome,
                            DebugServerProcessId = pid
                        });
                    }
                }
            }
            return configs.ToArray();
        }

        public IEnumerable<PhpTestingConfig> GetConfigs(IEnumerable<TestCase> tests, bool debug) {
            var configs = GetConfigs(debug);

            foreach (var test in tests) {
                PhpTestingConfig match = null;

                foreach (var config in configs) {
                    if (StringUtils.StartsWithOrdinalIgnoreCase(test.CodeFilePath, config.WorkingDirectory)) {
                        // The longest matching prefix wins, so with projects C:\a\ and C:\a\b\, a
                        // test in C:\a\b\t.php goes to the inner one.
                        if (match == null || match.WorkingDirectory.Length < config.WorkingDirectory.Length) {
                            match = config;
                        }
                    }
                }

                // A test under no project's directory is not assigned to any config.
                if (match != null) {
                    match.AddTest(test);
                }
            }

            // Tests stays null until AddTest is first called, so this drops configs that got no
            // tests.
            return configs.Where(c => c.Tests != null);
        }
    }
}
