/*
 * Drives the test adapter's pipe client against an in-process ProcessPipeServer backed by a fake
 * IDE, then runs real PHPUnit over discovered tests. Ide supplies the services the server
 * consults: a licensing service, the solution's projects split into PHP and other projects, and an
 * interpreter resolver. AsTheIde starts the server and renames this process so the client's search
 * finds it, then restores the name however the calls end. The last test skips the pipe and chains
 * discovery, configuration, suite file generation, a phpunit run and the output listener. It then
 * checks that every reported result maps back to a discovered test.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using PHP.VisualStudio.Language.Immutable;
using PHP.VisualStudio.TestAdapter;
using PHP.VisualStudio.TestAdapter.TestExplorer;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.Tests.CodeModel;
using Xunit;
using static PHP.VisualStudio.TestAdapter.ProcessPipe;

namespace Renvilia.Tests.TestAdapter
{
    /// <summary>
    /// The adapter's pipe client against the IDE's pipe server, and a PHPUnit run (Debian's php and phpunit).
    /// </summary>
    public class ProcessPipeTests : TestFolder
    {
        /// <summary>
        /// Each test gets its own temp root for the PHP project it writes.
        /// </summary>
        public ProcessPipeTests() : base("process-pipe-") { }

        /// <summary>The IDE's services: the licensing service and the MEF exports the server asks for.</summary>
        sealed class Ide : IServiceProvider, IComponentModel, IProjectManagerService, IPhpEnvironmentResolverService
        {
            /// <summary>
            /// These are the projects the IDE treats as PHP projects, and only they reach the
            /// configuration the client receives.
            /// </summary>
            public readonly List<IProject> PhpProjects = new List<IProject>();
            /// <summary>
            /// These projects appear in the solution listing but fail IsPhpProject, so the server
            /// leaves them out.
            /// </summary>
            public readonly List<IProject> OtherProjects = new List<IProject>();
            /// <summary>
            /// ILicensingService gets a new licensing service, SComponentModel gets this object and
            /// any other type gets null; the refusal test runs against the licensing service
            /// exactly as created here.
            /// </summary>
            public object GetService(Type serviceType) =>
                serviceType == typeof(ILicensingService) ? new Renvilia.LicensePackage.LicensingService() :
                serviceType == typeof(SComponentModel) ? this : null;
            /// <summary>
            /// The lookup returns this object when it implements the requested interface and null
            /// otherwise.
            /// </summary>
            public T GetService<T>() where T : class => this as T;
            /// <summary>
            /// This is the solution's full project list, and IsPhpProject tells the two groups
            /// apart by reference.
            /// </summary>
            public IEnumerable<IProject> Projects => PhpProjects.Concat(OtherProjects);
            public bool IsPhpProject(IProject project) => PhpProjects.Contains(project);
            public event EventHandler<ProjectEvent> ProjectOpened, ProjectClosed;
            /// <summary>
            /// Every folder resolves to a php file inside its own project folder at version 8.2,
            /// and the configuration test checks these paths per project.
            /// </summary>
            public PhpExecutable ResolveExecutable(IProjectFolder folder) => new PhpExecutable(Path.Combine(folder.ProjectDir, "php"), new Version(8, 2), true, true);

            /// <summary>
            /// Members these tests do not exercise throw, so any call to them surfaces as a test
            /// failure.
            /// </summary>
            public ComposablePartCatalog DefaultCatalog => throw new NotSupportedException();
            public ExportProvider DefaultExportProvider => throw new NotSupportedException();
            public System.ComponentModel.Composition.ICompositionService DefaultCompositionService => throw new NotSupportedException();
            public ComposablePartCatalog GetCatalog(string catalogName) => throw new NotSupportedException();
            public IEnumerable<T> GetExtensions<T>() where T : class => throw new NotSupportedException();
            public IProject TryGetProjectFromObject(object obj) => throw new NotSupportedException();
            public IFileInfo TryGetFileInfo(string filename) => throw new NotSupportedException();
            public PhpEnvironmentId ResolveId(IProjectFolder project) => throw new NotSupportedException();
            public void StoreId(IProjectSettingsStorage settings, PhpEnvironmentId id) => throw new NotSupportedException();
            public Task<IPhpEnvironment> ResolveEnvironmentAsync(IProjectFolder project, PhpEnvironmentId id) => throw new NotSupportedException();
            public Task<IPhpEnvironment> ResolveEnvironmentAsync(IProjectFolder project) => throw new NotSupportedException();
        }

        /// <summary>
        /// Keeps project settings in memory keyed by key.Key, and an unset key reads as the default
        /// of its type.
        /// </summary>
        sealed class Settings : IProjectSettingsStorage
        {
            readonly Dictionary<string, object> _values = new Dictionary<string, object>();
            /// <summary>
            /// The cast holds as long as the value went in through SetProperty with a key of the
            /// same type.
            /// </summary>
            public T GetProperty<T>(PropertyKey<T> key) => _values.TryGetValue(key.Key, out var value) ? (T)value : default;
            public void SetProperty<T>(PropertyKey<T> key, T value, bool user = false) => _values[key.Key] = value;
            public void RemoveProperty(IPropertyKey key) => _values.Remove(key.Key);
            public event EventHandler<ProjectPropertyChangedEventArgs> PropertyChanged;
        }

        /// <summary>
        /// The client finds the IDE as the nearest process named devenv; this test process takes the name
        /// while <paramref name="calls"/> run against a server started as the IDE's package starts it.
        /// </summary>
        static void AsTheIde(Ide ide, Action calls)
        {
            // /proc/self/comm holds this process's short name on Linux, and Trim drops its
            // trailing newline so it can be written back unchanged.
            var name = File.ReadAllText("/proc/self/comm").Trim();
            // The server starts before the rename and is disposed after the name is restored, so
            // it outlives every client call.
            using (var server = new ProcessPipeServer(ide))
            {
                server.Start();
                // Renaming through /proc works only on Linux; from here on, the client's search by
                // process name finds this test process.
                File.WriteAllText("/proc/self/comm", "devenv");
                // The finally restores the name even when an assertion inside the calls throws, so
                // later tests run under the real name.
                try { calls(); }
                finally { File.WriteAllText("/proc/self/comm", name); }
            }
        }

        [Fact]
        public void WithoutALicenceTheRunIsRefused()
        {
            AsTheIde(new Ide(), () =>
            {
                // The client asks the server over the pipe, and with the licensing service as Ide
                // creates it, the answer is unlicensed with a fixed message.
                var licence = PipeClient.CheckLicense();
                Assert.False(licence.Licensed);
                Assert.Equal("PHPUnit Explorer requires a license.", licence.Message);
            });
        }

        [Fact]
        public void ConfigurationListsThePhpProjectsOfTheSolution()
        {
            var ide = new Ide();
            var settings = new Settings();
            // Only the first project carries interpreter arguments, so the second gets an empty
            // string in PhpArgs.
            settings.SetProperty(ProjectProperties.InterpreterArguments, "-dxdebug.client_port=9010");
            var first = new TestProject(settings);
            var second = new TestProject();
            ide.PhpProjects.AddRange(new[] { first, second });
            // This non-PHP project must not appear in any list.
            ide.OtherProjects.Add(new TestProject());
            // Only the second project gets a phpunit script under vendor/phpunit/phpunit, so its
            // path is reported there while the first project gets an empty string.
            var phpunit = Path.Combine(second.ProjectDir, "vendor", "phpunit", "phpunit", "phpunit");
            Directory.CreateDirectory(Path.GetDirectoryName(phpunit));
            File.WriteAllText(phpunit, "<?php");

            AsTheIde(ide, () =>
            {
                // The lists in the result run in parallel, one entry per PHP project in the order
                // of PhpProjects: index 0 is first and index 1 is second.
                var config = PipeClient.GetConfigutation(false);
                Assert.Equal(new[] { first.ProjectDir, second.ProjectDir }, config.ProjectDirs);
                Assert.Equal(new[] { Path.Combine(first.ProjectDir, "php"), Path.Combine(second.ProjectDir, "php") }, config.ProjectInterpreters);
                Assert.Equal(new[] { "-dxdebug.client_port=9010", "" }, config.PhpArgs);
                Assert.Equal(new[] { "", phpunit }, config.PhpUnitPaths);
                // No version is reported for either project, not even the one with a phpunit
                // script.
                Assert.Equal(new[] { "", "" }, config.PhpUnitVers);
            });
        }

        /// <summary>
        /// This framework handle keeps only results. Starts, ends, messages and attachments are
        /// dropped, and a debugger launch returns 0.
        /// </summary>
        sealed class Handle : IFrameworkHandle
        {
            public readonly List<TestResult> Results = new List<TestResult>();
            public bool EnableShutdownAfterTestRun { get; set; }
            public void RecordStart(TestCase testCase) { }
            public void RecordResult(TestResult testResult) => Results.Add(testResult);
            public void RecordEnd(TestCase testCase, TestOutcome outcome) { }
            public void RecordAttachments(IList<AttachmentSet> attachmentSets) { }
            public void SendMessage(TestMessageLevel testMessageLevel, string message) { }
            public int LaunchProcessWithDebuggerAttached(string filePath, string workingDirectory, string arguments, IDictionary<string, string> environmentVariables) => 0;
        }

        /// <summary>
        /// What the executor does once the IDE has answered (the licence check stays before it):
        /// PHPUnit runs the generated suite with TeamCity output, and the listener reports the results.
        /// </summary>
        [Fact]
        public void PhpUnitResultsCarryTheNamesOfTheDiscoveredTests()
        {
            // A namespaced class with one passing and one failing test.
            Write("tests/CartTest.php", "<?php\nnamespace Shop\\Tests;\nuse PHPUnit\\Framework\\TestCase;\nclass CartTest extends TestCase\n{\n"
                + "    public function testAdds(): void { $this->assertSame(2, 1 + 1); }\n"
                + "    public function testFails(): void { $this->assertSame(3, 1 + 1); }\n}\n");
            // A global class whose only test marks itself skipped, covering a name with no
            // namespace.
            Write("tests/PlainTest.php", "<?php\nclass PlainTest extends PHPUnit\\Framework\\TestCase\n{\n"
                + "    public function testGlobal(): void { $this->markTestSkipped('later'); }\n}\n");
            var xml = Write("phpunit.xml", "<?xml version=\"1.0\"?>\n<phpunit><testsuites><testsuite name=\"shop\"><directory suffix=\"Test.php\">tests</directory></testsuite></testsuites></phpunit>");
            // The discovery source is a .phpunit file under .vs/TestAdapter whose content is the
            // full path of the real phpunit.xml.
            var source = Write(".vs/TestAdapter/shop.phpunit", xml);

            var sink = new Sink();
            // The two nulls fill the discovery context and logger slots of the ITestDiscoverer
            // signature, and discovered tests land in the sink.
            new PhpTestDiscoverer().DiscoverTests(new[] { source }, null, null, sink);
            var config = new PhpTestingConfig().WithPhpUnit(new PhpUnitConfig(xml), sink.Tests, source);
            // Writes a .tmp configuration next to phpunit.xml from the distinct files discovery
            // found, and the command below selects its PhpTools_TestSuite suite.
            PhpUnitConfigHelper.PrepareConfigFile(config.PhpUnitConfig, xml + ".tmp", sink.Tests.Select(t => t.CodeFilePath).Distinct());

            // Runs the system php on /usr/bin/phpunit from the project root. Output uses
            // --teamcity service messages, with colours off so the listener sees plain text.
            var php = Process.Start(new ProcessStartInfo("php", $"/usr/bin/phpunit -c \"{xml}.tmp\" --teamcity --colors=never --testsuite PhpTools_TestSuite")
            {
                WorkingDirectory = _root,
                RedirectStandardOutput = true,
            });
            var handle = new Handle();
            // The listener reads phpunit's stdout and records each result on the handle, and
            // CanceledFunc always reports that the run is not cancelled.
            new TeamCityListener(php.StandardOutput, handle, config, xml + ".tmp") { CanceledFunc = () => false }.Parse();
            // Waiting only after stdout has been read keeps a full output buffer from stalling
            // phpunit.
            php.WaitForExit();

            // ToDictionary would throw if two results shared a fully qualified name, so this line
            // also checks that names are unique.
            var outcomes = handle.Results.ToDictionary(r => r.TestCase.FullyQualifiedName, r => r.Outcome);
            // Every discovered test got a result, and no result lacks a discovered test.
            Assert.Equal(sink.Tests.Select(t => t.FullyQualifiedName).OrderBy(n => n), outcomes.Keys.OrderBy(n => n));
            // A fully qualified name is the phpunit.xml path, a dot, the namespaced class, a dot
            // and the method, all lower-cased: for example
            // …\phpunit.xml.shop\tests\carttest.testadds.
            Assert.Equal(TestOutcome.Passed, outcomes[(xml + @".Shop\Tests\CartTest.testAdds").ToLowerInvariant()]);
            Assert.Equal(TestOutcome.Failed, outcomes[(xml + @".Shop\Tests\CartTest.testFails").ToLowerInvariant()]);
            Assert.Equal(TestOutcome.Skipped, outcomes[(xml + ".PlainTest.testGlobal").ToLowerInvariant()]);
        }
    }
}
