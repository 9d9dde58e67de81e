/*
 * Runs PHPUnit tests under the Visual Studio test platform by starting the configured PHP
 * interpreter once per matching project configuration. It first confirms a license over the pipe,
 * then groups test cases by their source into per-project configurations received over the pipe.
 * For each group it writes a temporary PHPUnit config, builds the PHP and PHPUnit command line,
 * optionally adds debugging and Xdebug profiling, and streams standard output into
 * TeamCityListener for result reporting. Cancel only sets a flag. The listener polls that flag,
 * and the process is killed after parsing ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Renvilia.VisualStudio.Resources;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using PHP.VisualStudio.Debugger;
using static PHP.VisualStudio.TestAdapter.ProcessPipe;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    /// <summary>
    /// Direct implementation of test executor which executes tests through <c>teamcity</c> reporter of PHPUnit.
    /// </summary>
    [ExtensionUri("executor://php-tools")]
    public class PhpTestExecutor : ITestExecutor
    {
        private readonly string extensionDir;
        private bool canceled;
        /// <summary>
        /// Profiling is on when either .NET profiler variable is exactly "1". In that mode Xdebug
        /// profile output is requested and opened afterward.
        /// </summary>
        public bool ProfileEnable => (
            Environment.GetEnvironmentVariable("COR_ENABLE_PROFILING") == "1" ||
            Environment.GetEnvironmentVariable("CORECLR_ENABLE_PROFILING") == "1");
        public PhpTestExecutor()
        {
            extensionDir = Path.GetDirectoryName(GetType().Assembly.Location);
        }

        #region ITestExecutor
        public void Cancel()
        {
            canceled = true;
        }

        public void RunTests(IEnumerable<string> sources, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            // A run by source rediscovers every test and passes filter=false, so PHPUnit runs the
            // whole suite with no --filter.
            var tests = PhpTestDiscoverer.DiscoverTests(sources).ToList();  // discover TestCase[]
            frameworkHandle.SendMessage(TestMessageLevel.Informational, $"Collected {tests.Count} test case(s) from {sources.Count()} sources.");
            RunTests(tests, runContext, frameworkHandle, false);
        }

        public void RunTests(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            // A run by selected test cases passes filter=true, which limits PHPUnit to those
            // tests.
            RunTests(tests, runContext, frameworkHandle, true);
        }

        private void RunTests(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle, bool filter)
        {
            try
            {
                RunTestsInternal(tests, runContext, frameworkHandle, filter);
            }
            catch (Exception ex)
            {
                // The error is reported to the test window and then rethrown, so the platform
                // still sees the run as failed.
                frameworkHandle.SendMessage(TestMessageLevel.Error, string.Format(TestAdapterTexts.InternalError, ex.ToString()));
                throw;
            }
        }

        private void RunTestsInternal(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle, bool filter)
        {
            // Clears any Cancel left over from an earlier run, because the same executor instance
            // can be reused.
            canceled = false;

            // check if license is valid (visual studio is running)
            var licenseCheck = PipeClient.CheckLicense();
            // An unlicensed reply ends the run after its message is shown. No PHP process is
            // started.
            if (!licenseCheck.Licensed)
            {
                frameworkHandle.SendMessage(TestMessageLevel.Informational, licenseCheck.Message);
                return;
            }

            bool profile = ProfileEnable;
            if (profile) frameworkHandle.SendMessage(TestMessageLevel.Informational, "Profiling mode.");


            foreach (PhpTestingConfig config in GetConfigs(tests, runContext.IsBeingDebugged))
            {
                frameworkHandle.SendMessage(TestMessageLevel.Informational, "Running test configuration ...");
                if (config.PhpUnitConfig != null && !string.IsNullOrEmpty(config.PhpUnitConfig.FileName))
                    frameworkHandle.SendMessage(TestMessageLevel.Informational, "Config: '" + config.PhpUnitConfig.FileName + "'");
                if (!string.IsNullOrEmpty(config.ProjectDir))
                    frameworkHandle.SendMessage(TestMessageLevel.Informational, "Path: '" + config.ProjectDir + "'");

                // Distinct code files of the group's tests, compared case-sensitively. They are
                // handed to the config preparation, and an empty list skips the group.
                var sources = config.Tests.Select(t => t.CodeFilePath).Distinct(StringComparer.Ordinal).ToList();

                if (sources.Count == 0)
                {
                    frameworkHandle.SendMessage(TestMessageLevel.Informational, "No tests.");
                    continue;
                }

                string filterCmdLineArg = string.Empty;
                if (filter && tests != null)
                {
                    // Each test becomes one alternative inside a single quoted pattern. For
                    // example, two tests give --filter "(^(A.T::a(\s.*)?)$|^(A.T::b(\s.*)?)$)i".
                    filterCmdLineArg = $"--filter \"({string.Join("|", config.Tests.Select((test) => TestCaseFilterPattern(test)))})i\"";
                    frameworkHandle.SendMessage(TestMessageLevel.Informational, "Filter: " + filterCmdLineArg);
                }

                // Without a PHPUnit config file, a fixed name in the temp folder is used.
                // Otherwise the temporary file sits beside the config with a ".tmp" suffix, and it
                // is deleted at the end of each group.
                string phpUnitTmpConfigFile = config.PhpUnitConfig == null || string.IsNullOrEmpty(config.PhpUnitConfig.FileName)
                    ? Path.Combine(Path.GetTempPath(), "phptools-phpunit-config.xml")
                    : config.PhpUnitConfig.FileName + ".tmp";
                string profilingOutputDir = config.PhpUnitConfig == null || string.IsNullOrEmpty(config.PhpUnitConfig.FileName)
                    ? Path.Combine(Path.GetTempPath(), "Renvilia", "Profiling", "TestExplorer")
                    : Path.Combine(Path.GetDirectoryName(config.PhpUnitConfig.FileName), "TestResults");
                PhpUnitConfigHelper.PrepareConfigFile(config.PhpUnitConfig, phpUnitTmpConfigFile, sources);

                string workingDirPath = Path.GetFullPath(GetWorkingDirectory(runContext, config));
                string phpunitpath = GetPhpUnitPath(config);

                // PHP options come before the PHPUnit script path, because PHP reads options
                // placed after the script as script arguments.
                string phpCmdLineArgs = "-ddisplay_errors=1 " + config.PhpArgs;
                string cmdLineArgs = $"\"{phpunitpath}\" -c \"{phpUnitTmpConfigFile}\" --teamcity --colors=never --testsuite PhpTools_TestSuite {filterCmdLineArg}";

                string xdebugProfileOutputName = null;
                if (profile)
                {
                    // A fresh GUID names this run's profiler files. Xdebug expands %p to the PHP
                    // process id, and the GUID prefix is later used to find exactly these files.
                    xdebugProfileOutputName = Guid.NewGuid().ToString("D");
                    Directory.CreateDirectory(profilingOutputDir);
                    phpCmdLineArgs += $" -dxdebug.output_dir=\"{profilingOutputDir}\" -dxdebug.profiler_output_name=\"{xdebugProfileOutputName}.%p\" -dxdebug.profiler_append=0 -dxdebug.mode=profile" + (runContext.IsBeingDebugged ? ",debug" : "") + " -dxdebug.start_with_request=1";
                }

                Process p = new Process();
                p.StartInfo = new ProcessStartInfo()
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = workingDirPath,
                    Arguments = phpCmdLineArgs + " " + cmdLineArgs,
                    FileName = config.PhpExePath,
                    RedirectStandardOutput = true
                };

                p.StartInfo.EnvironmentVariables["PHP_PEAR_PHP_BIN"] = config.PhpExePath;

                Process debugProcess = null;
                if (runContext.IsBeingDebugged)
                {
                    int xdebugPort;
                    // The port is read from the PHP arguments, and the pipe reply supplies the
                    // debugger process id that is killed on cancel. The IDE key is taken from a
                    // "-dxdebug.idekey=" argument. For example, "-dxdebug.idekey=VS" gives "VS",
                    // and null when the argument is absent.
                    DebugUtils.TryGetXdebugPortFromArgs(phpCmdLineArgs, out xdebugPort);
                    int debuggerProcessId = PipeClient.InitDebugger(xdebugPort);
                    string xdebugIdeKey = config.PhpArgs
                        .Split(new[] { ' ' })
                        .FirstOrDefault((str) => str.StartsWith("-dxdebug.idekey="))
                        ?.Substring("-dxdebug.idekey=".Length);
                    DebugUtils.SetupDebugEnvironmentVars(p.StartInfo, null, xdebugIdeKey);

                    debugProcess = Process.GetProcessById(debuggerProcessId);
                }

                frameworkHandle.SendMessage(TestMessageLevel.Informational, $">> \"{p.StartInfo.FileName}\" {p.StartInfo.Arguments}");
                p.Start();

                // The listener reads PHPUnit's --teamcity output from standard output and reports
                // results through frameworkHandle. Parse returns when output ends or CanceledFunc
                // reports true.
                TeamCityListener parser = new TeamCityListener(p.StandardOutput, frameworkHandle, config, phpUnitTmpConfigFile)
                {
                    PathsToStrip = new[] { runContext.SolutionDirectory, workingDirPath, phpunitpath },
                    CanceledFunc = () => canceled,
                };
                parser.Parse();

                // The process is killed only when cancellation stopped parsing while PHP was still
                // running. A debugger process started for this run is killed with it.
                if (canceled && !p.HasExited)
                {
                    p.Kill();
                    if (debugProcess != null) { debugProcess.Kill(); debugProcess = null; }
                }

                // Open the profiling output in Visual Studio (if the profiling is enabled)
                if (profile)
                {
                    // Only top-level files whose names begin with this run's GUID are opened,
                    // which leaves earlier profiles in the folder alone.
                    foreach (var file in Directory.GetFiles(profilingOutputDir, xdebugProfileOutputName + "*.*", SearchOption.TopDirectoryOnly))
                    {
                        frameworkHandle.SendMessage(TestMessageLevel.Informational, $"Opening profiling result '{file}' ...");
                        PipeClient.OpenProfilingView(file);
                    }
                }

                // Clean up the temporary configuration file:
                try
                {
                    // Failures while deleting the temporary config are ignored, so they cannot
                    // fail a run that has already reported.
                    File.Delete(phpUnitTmpConfigFile);
                }
                catch
                {
                    // NOP
                }
            }
        }

        private static string TestCaseFilterPattern(TestCase test)
        {
            // Builds an anchored pattern from the display name. Quotes and backslashes become '.',
            // so the quoted argument stays intact and a namespace separator still matches. For
            // example, A\B::t becomes ^(A.B::t(\s.*)?)$, which also matches names followed by
            // whitespace and more text.
            return "^(" + test.DisplayName.Replace('"', '.').Replace('\\', '.') + "(\\s.*)?)$";
        }

        private string GetPhpUnitPath(PhpTestingConfig config)
        {
            // A configured PHPUnit command wins. Otherwise the bundled phpunit-<version>.phar in
            // the adapter's folder is used.
            return !string.IsNullOrWhiteSpace(config.PhpUnitCommand) ? config.PhpUnitCommand : Path.Combine(extensionDir, $"phpunit-{config.PhpUnitVersion}.phar");
        }

        private string GetWorkingDirectory(IRunContext ctx, PhpTestingConfig config)
        {
            // The working directory is the PHPUnit config's folder. Without a config file it falls
            // back to the project directory, then to the solution directory.
            if (config.PhpUnitConfig == null || string.IsNullOrEmpty(config.PhpUnitConfig.FileName))
            {
                return !string.IsNullOrWhiteSpace(config.ProjectDir) ? config.ProjectDir : ctx.SolutionDirectory;
            }
            return Path.GetDirectoryName(config.PhpUnitConfig.FileName);
        }
        #endregion

        #region Config
        private static PhpTestingConfig[] GetConfigs(bool debug)
        {
            PipeClient.Configuration config = PipeClient.GetConfigutation(debug);

            // One configuration per project directory, built from index i of every array the pipe
            // returned. An empty version entry is replaced by the default for that interpreter.
            var testingConfigs = new PhpTestingConfig[config.ProjectDirs.Length];
            for (int i = 0; i < config.ProjectDirs.Length; i++)
            {
                testingConfigs[i] = new PhpTestingConfig
                {
                    PhpExePath = config.ProjectInterpreters[i],
                    PhpArgs = config.PhpArgs[i],
                    ProjectDir = config.ProjectDirs[i],
                    PhpUnitCommand = config.PhpUnitPaths[i],
                    PhpUnitVersion = !string.IsNullOrEmpty(config.PhpUnitVers[i]) ? config.PhpUnitVers[i] : PhpTestingConfig.GetDefaultPhpUnitVersion(config.ProjectInterpreters[i])
                };
            }

            return testingConfigs;
        }

        /// <summary>
        /// Groups test cases by PHPUnit config.
        /// </summary>
        private IEnumerable<PhpTestingConfig> GetConfigs(IEnumerable<TestCase> tests, bool debug)
        {
            PhpTestingConfig[] configs = GetConfigs(debug);

            // collects testcases per PHPUnit.xml
            foreach (var t in tests.GroupBy(x => x.Source))
            {
                var phpUnitPath = t.Key;
                // The trailing separator lets a project directory match when it equals the config
                // folder. With project "C:\p", config folder "C:\p" becomes "C:\p\", which starts
                // with "C:\p".
                var phpUnitDir = Path.GetDirectoryName(PHPUnitHelper.TryGetPhpUnitXmlPathFromSource(phpUnitPath));
                var phpUnitDir2 = phpUnitDir + Path.DirectorySeparatorChar;
                var cfg = new PhpUnitConfig(PHPUnitHelper.TryGetPhpUnitXmlPathFromSource(phpUnitPath));

                // find the deepest registered project the PHPUnit config refers
                PhpTestingConfig pcfg = null;
                foreach (var pp in configs)
                {
                    // The longest matching project directory wins. With projects "C:\src" and
                    // "C:\src\app", a config in "C:\src\app\tests" uses "C:\src\app".
                    if (StringUtils.StartsWithOrdinalIgnoreCase(phpUnitDir2, pp.ProjectDir))
                    {
                        if (pcfg == null || pcfg.ProjectDir.Length < pp.ProjectDir.Length)
                            pcfg = pp;
                    }
                }

                // prepare the testing configuration with cfg & t
                if (pcfg != null)
                {
                    // Groups that match no registered project are skipped without a message, so
                    // their tests never run.
                    yield return pcfg.WithPhpUnit(cfg, t, phpUnitPath);
                }
            }
        }

        #endregion
    }
}
