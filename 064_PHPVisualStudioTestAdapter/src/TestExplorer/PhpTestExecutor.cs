/*
 * Runs PHP tests by starting the PHP interpreter on PHPUnit once per matching project
 * configuration and passing its standard output to PhpUnitOutputParser, which reports results to
 * the test platform. Each test goes to the configuration whose project directory best contains its
 * file. For each configuration, a PHPUnit config listing that group's files is prepared, and a
 * --filter pattern built from display names narrows the run when specific tests were asked for.
 * Xdebug remote settings are always on the command line, and in a debug run a debugger process is
 * also started through the pipe client. Cancel sets a flag that the parser checks before each
 * read, and a canceled run then kills the processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using PHP.VisualStudio.Debugger;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    [ExtensionUri("executor://php-tools")]
    public class PhpTestExecutor : ITestExecutor
    {
        /// <summary>
        /// This is the folder holding this assembly; the printer script and the bundled
        /// phpunit-&lt;version&gt;.phar files are looked up here.
        /// </summary>
        private readonly string extensionDir;
        /// <summary>
        /// Set by Cancel and read through the parser's Canceled callback. RunTestsInternal clears
        /// it at the start of each run, so an earlier cancel does not stop a new one.
        /// </summary>
        private bool canceled;
        private readonly string printerPath;

        public PhpTestExecutor()
        {
            extensionDir = Path.GetDirectoryName(GetType().Assembly.Location);
            printerPath = Path.Combine(extensionDir, "PhpTestingPrinter.php");
        }

        public void Cancel()
        {
            canceled = true;
        }

        /// <summary>
        /// Passing false for filter means no --filter is built, so PHPUnit runs every test in the
        /// discovered files.
        /// </summary>
        public void RunTests(IEnumerable<string> sources, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            var tests = PhpTestDiscoverer.DiscoverTests(sources);
            RunTests(tests, runContext, frameworkHandle, false);
        }

        /// <summary>
        /// Passing true for filter limits PHPUnit to these tests through a pattern built from their
        /// display names.
        /// </summary>
        public void RunTests(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            RunTests(tests, runContext, frameworkHandle, true);
        }

        /// <summary>
        /// The error reaches the user through the framework handle and is then rethrown, so the
        /// platform still sees the failure.
        /// </summary>
        private void RunTests(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle, bool filter)
        {
            try
            {
                RunTestsInternal(tests, runContext, frameworkHandle, filter);
            }
            catch(Exception ex)
            {
                // One last chance to catch the exception and display it to the user.
                frameworkHandle.SendMessage(TestMessageLevel.Error, string.Format(Resources.InternalError, ex.ToString()));
                throw;
            }
        }

        internal static int XdebugPort { get { return 9000; } }
        /// <summary>
        /// These settings are passed on every run, debugged or not, pointing Xdebug at the local
        /// host on XdebugPort.
        /// </summary>
        private static string XdebugConfigArgs
        {
            get { return "-dxdebug.remote_enable=1 -dxdebug.remote_handler=dbgp -dxdebug.remote_mode=req -dxdebug.remote_host=127.0.0.1 -dxdebug.remote_port=" + XdebugPort; }
        }

        /// <summary>
        /// Configurations run one after another. Each one prepares a config, starts PHP, parses the
        /// output until it ends or a cancel is seen, and then deletes the temporary config.
        /// </summary>
        private void RunTestsInternal(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle, bool filter)
        {
            canceled = false;

            foreach (var config in GetConfigs(tests))
            {
                // get unique list of all the phpt files
                var phptFiles = config.Tests.Select(t => t.CodeFilePath).Distinct(StringComparer.Ordinal).ToArray();

                // run all the tests needed
                if (phptFiles.Length == 0)
                    continue;

                // Create filter to only run the given tests
                string filterPattern = filter && tests != null
                    ? string.Format("--filter '({0})'", string.Join("|", config.Tests.Select(x => TestCaseFilterPattern(x))))
                    : string.Empty; // Run all tests

                // Generate file name and possible create a temporary file
                string phpunitConfig = string.IsNullOrEmpty(config.PhpUnitConfigFile)
                    ? Path.Combine(Path.GetTempPath(), "phptools-phpunit-config.xml")
                    : config.PhpUnitConfigFile + ".tmp";

                // The prepared file goes to phpunitConfig: a fixed name in the temp folder, or the
                // user's config name plus .tmp when one is set. Problems are reported as warnings.
                PhpUnitConfigHelper.PrepareConfigFile(config.PhpUnitConfigFile, printerPath, phpunitConfig, phptFiles,
                s => frameworkHandle.SendMessage(TestMessageLevel.Warning, s)); // log

                // With a user config, relative paths resolve from that config's folder. Otherwise
                // they resolve from the project folder, falling back to the solution folder.
                string workingDir = Path.GetFullPath(GetWorkingDirectory(runContext, config));

                string phpunit = GetPhpUnitPath(config); // path to the PHPUnit ph?r / .php file as string

                // The result looks like: -ddisplay_errors=1 <xdebug settings> "<phar path>" -c
                // "<config>" --testsuite PhpTools_TestSuite --filter '(^FooTest::testBar(\s|$))'.
                string args = string.Format(
                    "-ddisplay_errors=1 {2} \"{0}\" -c \"{1}\" --testsuite {3} {4}", // phpunit -c <config> --filter '(test1|test2|testMethod1)'
                    phpunit,
                    phpunitConfig,
                    XdebugConfigArgs,
                    "PhpTools_TestSuite",
                    filterPattern);

                Process process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true, // Do not open a console (hide it)
                    UseShellExecute = false, // allow us to redirect the output
                    WorkingDirectory = workingDir, // set working directory to be relative to the tested script
                    Arguments = args,
                    FileName = config.PhpExePath,
                    RedirectStandardOutput = true,
                };
                process.StartInfo.EnvironmentVariables["PHP_PEAR_PHP_BIN"] = config.PhpExePath; // Needed because php creates /tmp/pear/ directory

                Process debugger = null; // Child debugger process or null
                // The debug environment variables must be set on StartInfo before Start, which is
                // why this comes first. The pipe client returns the debugger's process id.
                if (runContext.IsBeingDebugged)
                {
                    var processId = ProcessPipe.PipeClient.InitDebugger();
                    DebugUtils.SetupDebugEnvironmentVars(process.StartInfo, null);
                    debugger = Process.GetProcessById(processId);
                }

                frameworkHandle.SendMessage(TestMessageLevel.Informational, ">> \"" + process.StartInfo.FileName + "\" " + process.StartInfo.Arguments);

                process.Start();

                // Parse the result
                var parser = new PhpUnitOutputParser(process.StandardOutput, frameworkHandle, config)
                {
                    PathsToStrip = new[] { runContext.SolutionDirectory, workingDir, phpunit },
                    Canceled = () => canceled,
                };
                // Only standard output is redirected and read synchronously, so this call blocks
                // until PHP closes its output or a cancel is seen.
                parser.Parse();

                // Only a canceled run whose process is still going is killed, together with the
                // debugger if one was started.
                if (canceled && !process.HasExited)
                {
                    process.Kill();
                    if (debugger != null)
                        debugger.Kill();
                }

                // Delete temporary config
                try
                {
                    // Deletion is best effort. With a user config, this removes the .tmp copy, not
                    // the user's file.
                    File.Delete(phpunitConfig);
                }
                catch { }
            }
        }

        /// <summary>
        /// The pattern is anchored at the start and must be followed by whitespace or the end, so
        /// FooTest::testBar does not also match FooTest::testBarBaz. Example: FooTest::testBar
        /// becomes ^FooTest::testBar(\s|$), and backslashes in the name are doubled.
        /// </summary>
        private static string TestCaseFilterPattern(TestCase test)
        {
            // (^testcase($|\s))
            // PhpUnit capitalizes strings, 
            // PhpUnit double escapes all backslashes (even in regex groups e.g. [a-zA-Z] -> [a-zA-Z])
            return "^" + test.DisplayName.Replace("\\", "\\\\") + "(\\s|$)";
        }

        /// <summary>
        /// A configured command takes priority; otherwise the bundled phar for the configured
        /// version in the extension folder is used.
        /// </summary>
        private string GetPhpUnitPath(PhpTestingConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.PhpUnitCommand))
            {
                return config.PhpUnitCommand;
            }

            return Path.Combine(extensionDir, "phpunit-" + config.PhpUnitVersion + ".phar");
        }

        private string GetWorkingDirectory(IRunContext ctx, PhpTestingConfig config)
        {
            return (string.IsNullOrEmpty(config.PhpUnitConfigFile))
                ? (!string.IsNullOrWhiteSpace(config.ProjectDir) ? config.ProjectDir : ctx.SolutionDirectory)
                : Path.GetDirectoryName(config.PhpUnitConfigFile);
        }

        /// <summary>
        /// Pairs ProjectDirs[i] with ProjectInterpreters[i] by index. Every configuration shares
        /// the same PHPUnit config file.
        /// </summary>
        private static PhpTestingConfig[] GetConfigs()
        {
            var list = new List<PhpTestingConfig>();
            var dbg = ProcessPipe.PipeClient.GetConfigutation();
            for (int i = 0; i < dbg.ProjectDirs.Length; i++)
            {
                list.Add(new PhpTestingConfig()
                {
                    PhpExePath = dbg.ProjectInterpreters[i],
                    ProjectDir = dbg.ProjectDirs[i],
                    PhpUnitConfigFile = dbg.ConfigFile
                });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Each test goes to the configuration whose ProjectDir is the longest prefix of its file
        /// path, ignoring case. Example: given C:\p and C:\p\sub, a test in C:\p\sub\a.php goes to
        /// C:\p\sub. Tests that match no directory are dropped and never run.
        /// </summary>
        private IEnumerable<PhpTestingConfig> GetConfigs(IEnumerable<TestCase> tests)
        {
            var configs = GetConfigs();
            foreach (var t in tests)
            {
                PhpTestingConfig best = null;
                foreach (var c in configs)
                {
                    if (StringUtils.StartsWithOrdinalIgnoreCase(t.CodeFilePath, c.ProjectDir))
                    {
                        if (best == null || best.ProjectDir.Length < c.ProjectDir.Length)
                        {
                            best = c;
                        }
                    }
                }
                if (best != null)
                {
                    best.AddTest(t);
                }
            }

            return configs.Where(c => c.Tests != null); // select only configs that matches at least on test
        }

    }
}
