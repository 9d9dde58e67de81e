/*
 * Runs tests by launching PHP with PhpUnit once per configuration group from PhpExecutorService,
 * and streams its standard output into PhpUnitOutputParser, which reports results. Running by
 * source rediscovers the cases and runs them unfiltered. Running chosen cases adds a --filter
 * regex built from their display names. Each group writes a config file to one shared temp path
 * before its run. Cancel sets a flag the parser polls, after which the PhpUnit process, and when
 * debugging the debug server process, is killed.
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

namespace PHP.TestAdapter
{
    [ExtensionUri(Constants.ExecutorUriString)]
    public class PhpTestExecutor : ITestExecutor
    {
        /// <summary>
        /// Directory of this assembly, where the printer script and the bundled phpunit phar files
        /// are looked up.
        /// </summary>
        private readonly string extensionDir;
        /// <summary>
        /// One fixed temp file reused by every group; it is rewritten before each run, and runs
        /// happen one after another.
        /// </summary>
        private string configFilePath;
        /// <summary>
        /// Set by Cancel and reset at the start of each run; the parser reads it before every
        /// output line.
        /// </summary>
        private bool canceled;
        private readonly string printerPath;
        private readonly PhpExecutorService phpExecutorService;

        public PhpTestExecutor()
        {
            extensionDir = Path.GetDirectoryName(GetType().Assembly.Location);
            configFilePath = Path.Combine(Path.GetTempPath(), "phptools-phpunit-config.xml");
            printerPath = Path.Combine(extensionDir, "PhpTestingPrinter.php");
            phpExecutorService = new PhpExecutorService();
        }

        public void Cancel()
        {
            canceled = true;
        }

        /// <summary>
        /// filter is false, so PhpUnit runs every test in the suite files rather than only the
        /// discovered names.
        /// </summary>
        public void RunTests(IEnumerable<string> sources, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            var tests = PhpTestDiscoverer.DiscoverTests(sources);
            this.RunTests(tests, runContext, frameworkHandle, false);
        }

        public void RunTests(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            this.RunTests(tests, runContext, frameworkHandle, true);
        }

        private void RunTests(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle, bool filter)
        {
            canceled = false;
            Logger.Log("PhpTestExecutor: run tests entered.");

            // Distinct configuration is use to branch the executor and run PhpUnit multiple times.
            foreach (var config in phpExecutorService.GetConfigs(tests, runContext.IsBeingDebugged))
            {
                // Files are deduplicated by ordinal path comparison; they become the suite's file
                // list, and a group whose tests have no files is skipped.
                var files = config.Tests.Select(t => t.CodeFilePath).Distinct(StringComparer.Ordinal).ToArray();
                if (files.Length == 0)
                    continue; // No test cases need to be run

                var filterPattern = String.Empty;
                if (filter && (tests != null))
                {
                    // E.g. display names "FooTest::testA" and "FooTest::testB" give --filter
                    // '(^FooTest::testA$|^FooTest::testB$)'.
                    filterPattern = String.Format("--filter '({0})'", String.Join("|", config.Tests.Select(x => TestCaseFilterPattern(x))));
                }

                // Receives the group's own PhpUnit config, the printer script and the file list,
                // with configFilePath as the target that -c points at below. Its warnings are
                // forwarded to the test log.
                PhpUnitConfigHelper.PrepareConfigFile(
                    config.PhpUnitConfigFile,
                    this.printerPath,
                    configFilePath,
                    files,
                    (str => { frameworkHandle.SendMessage(TestMessageLevel.Warning, str); })
                );

                // Working directory for PhpUnit
                var workingDir = Path.GetFullPath(GetWorkingDirectory(runContext, config));
                Logger.Log("PhpTestExecutor: workingDir " + workingDir);

                // PhpUnit Path
                var phpunit = GetPhpUnitPath(config);

                // Run PHPUnit, --testsuite "PhpTools_TestSuite" is defined in the XML config.
                var arguments = string.Format(
                    "\"{0}\" -c \"{1}\" --testsuite {2} {3}",
                    phpunit,
                    this.configFilePath,
                    "PhpTools_TestSuite",
                    filterPattern
                );
                // UseShellExecute must be false for RedirectStandardOutput and for setting
                // EnvironmentVariables; standard error is not redirected.
                var si = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Normal,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = workingDir,
                    Arguments = arguments,
                    FileName = config.PhpExePath,
                    RedirectStandardOutput = true
                };
                // PHP_PEAR_PHP_BIN points at the same PHP executable that runs PhpUnit.
                si.EnvironmentVariables["PHP_PEAR_PHP_BIN"] = config.PhpExePath;

                Process debugProcess = null;

                // GetProcessById throws if no process with the configured debug server id is
                // running.
                if (runContext.IsBeingDebugged)
                {
                    // Debug: setup environment variables:
                    DebugUtils.SetupDebugEnvironmentVars(si);

                    // Debug server process, killed when the run is canceled:
                    debugProcess = Process.GetProcessById(config.DebugServerProcessId);
                }

                var process = new Process();
                process.StartInfo = si;

                Logger.Log("PhpTestExecutor: starting PhpUnit: {0} {1}", process.StartInfo.FileName, process.StartInfo.Arguments);
                process.Start();

                Logger.Log("PhpTestExecutor: parsing PhpUnit output.");
                // Parsing blocks on the output stream until it ends or cancellation is seen.
                // PathsToStrip lists the prefixes that are removed from failure text.
                var parser = new PhpUnitOutputParser(process.StandardOutput, frameworkHandle, config);
                parser.PathsToStrip = new[] { runContext.SolutionDirectory, workingDir, phpunit };
                parser.Canceled = (() => canceled);
                parser.Parse();

                // The process is killed only after a cancel while it still runs; otherwise the
                // loop moves to the next group without waiting for exit.
                if (canceled && !process.HasExited)
                {
                    process.Kill();
                    if (debugProcess != null)
                        debugProcess.Kill();
                }
            }
        }

        private static string TestCaseFilterPattern(TestCase test)
        {
            // Backslashes are doubled so namespace separators match literally in PhpUnit's regex,
            // and the name is anchored at both ends; e.g. "App\FooTest::testBar" becomes
            // "^App\\FooTest::testBar$".
            var testName = test.DisplayName.Replace("\\", "\\\\");
            var pattern = $@"^{testName}$";
            return pattern;
        }

        private string GetPhpUnitPath(PhpTestingConfig config)
        {
            // A non-blank configured command wins; otherwise the bundled "phpunit-<version>.phar"
            // beside this assembly is used.
            if (!String.IsNullOrWhiteSpace(config.PhpUnitCommand))
                return config.PhpUnitCommand;
            return Path.Combine(extensionDir, "phpunit-" + config.PhpUnitVersion + ".phar");
        }

        private string GetWorkingDirectory(IRunContext ctx, PhpTestingConfig config)
        {
            // Falls back to the solution directory; the caller turns the result into a full path.
            if (!String.IsNullOrWhiteSpace(config.WorkingDirectory))
                return config.WorkingDirectory;
            return ctx.SolutionDirectory;
        }
    }
}
