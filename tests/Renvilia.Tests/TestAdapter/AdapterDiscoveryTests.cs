/*
 * Exercises the PHP test adapter on a small project written to a temporary folder by Project,
 * which every test that needs files calls first. PhpTestDiscoverer takes a ".phpunit" source whose
 * content is the path of a phpunit.xml and reports the test methods that configuration reaches.
 * PhpUnitConfigHelper.PrepareConfigFile writes a configuration whose only suite lists chosen
 * files. TeamCityListener reads the service-message output of a run and reports results, through a
 * recording IFrameworkHandle, against the tests found by discovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using PHP.VisualStudio.TestAdapter.TestExplorer;
using Xunit;

namespace Renvilia.Tests.TestAdapter
{
    public class AdapterDiscoveryTests : TestFolder
    {
        public AdapterDiscoveryTests() : base("adapter-discovery-") { }

        const string ShopTest = @"<?php
namespace Shop\Tests;

use PHPUnit\Framework\TestCase;

class CartTest extends TestCase
{
    /**
     * @group cart
     */
    public function testAddsItems(): void {}

    /** @test */
    public function removes_items(): void {}

    private function testHidden(): void {}
}
";

        (string xml, string source, string testFile) Project()
        {
            // The file goes under "tests" with a "Test.php" suffix, matching the directory entry
            // of the configuration's suite.
            var testFile = Write(Path.Combine("tests", "CartTest.php"), ShopTest);
            var xml = Write("phpunit.xml", "<?xml version=\"1.0\"?>\n<phpunit bootstrap=\"vendor/autoload.php\"><testsuites><testsuite name=\"shop\"><directory suffix=\"Test.php\">tests</directory></testsuite></testsuites></phpunit>");
            // the fake source that the Test Explorer lists holds the path of its configuration
            var source = Write(Path.Combine(".vs", "TestAdapter", "shop.phpunit"), xml);
            return (xml, source, testFile);
        }

        [Fact]
        public void ReportsTheTestsOfTheConfigurationToTheSink()
        {
            var (xml, source, testFile) = Project();
            var sink = new Sink();

            // The discovery context and logger are passed as null; results go only to the sink.
            new PhpTestDiscoverer().DiscoverTests(new[] { source }, null, null, sink);

            // Display names are class::method, sorted ordinally; testHidden is absent.
            Assert.Equal(new[] { @"Shop\Tests\CartTest::removes_items", @"Shop\Tests\CartTest::testAddsItems" },
                sink.Tests.Select(t => t.DisplayName).OrderBy(n => n, StringComparer.Ordinal).ToArray());

            var adds = sink.Tests.Single(t => t.DisplayName.EndsWith("testAddsItems"));
            // The name is configuration path + "." + class + "." + method, lowercased, for example
            // "...phpunit.xml.shop\tests\carttest.testaddsitems".
            Assert.Equal((xml + @".Shop\Tests\CartTest.testAddsItems").ToLowerInvariant(), adds.FullyQualifiedName);
            Assert.Equal(source, adds.Source);
            Assert.Equal(testFile, adds.CodeFilePath);
            Assert.Equal(11, adds.LineNumber);
            Assert.Equal(new Uri("executor://php-tools"), adds.ExecutorUri);
            // The @group tag becomes a "Group" trait, and the suite's name from the configuration
            // becomes a "Suite" trait.
            Assert.Contains(adds.Traits, t => t.Name == "Group" && t.Value == "cart");
            Assert.Contains(adds.Traits, t => t.Name == "Suite" && t.Value == "shop");
        }

        [Fact]
        public void SourcesWithoutAConfigurationGiveNoTests()
        {
            var (_, _, testFile) = Project();
            // The fake source names a configuration file that is never written.
            var missing = Write("gone.phpunit", Path.Combine(_root, "missing.xml"));
            var sink = new Sink();

            // a PHP file itself is no source, nor a fake source whose configuration is gone
            new PhpTestDiscoverer().DiscoverTests(new[] { testFile, missing }, null, null, sink);

            Assert.Empty(sink.Tests);
        }

        [Fact]
        public void PreparedConfigurationKeepsTheSettingsAndListsTheFiles()
        {
            var (xml, _, testFile) = Project();
            // The prepared copy sits next to the configuration, so paths made relative resolve
            // against the same folder.
            var tmp = xml + ".tmp";

            var other = Path.Combine(Path.GetTempPath(), "elsewhere", "OtherTest.php");
            PhpUnitConfigHelper.PrepareConfigFile(new PhpUnitConfig(xml), tmp, new[] { testFile, other });

            // the generated suite replaces the suites; files under the configuration's folder become relative
            var written = new PhpUnitConfig(tmp);
            var doc = new XmlDocument();
            doc.Load(tmp);
            Assert.Equal("vendor/autoload.php", doc.DocumentElement.GetAttribute("bootstrap"));
            var suite = Assert.Single(written.testsuites);
            Assert.Equal("PhpTools_TestSuite", suite.Name);
            // The test file is made relative to the configuration's folder, while the file outside
            // it keeps its absolute path. Each file entry carries the phpVersion checked below.
            Assert.Equal(new[] { Path.Combine("tests", "CartTest.php"), other },
                suite.Files.Select(f => f.Value).ToArray());
            Assert.Equal("5.3.0", suite.Files[0].phpVersion);
        }

        [Fact]
        public void ConfigurationWithoutAFileStartsEmpty()
        {
            var tmp = Path.Combine(_root, "new.xml");

            // With no configuration, a new phpunit document is written. The file under the
            // target's folder is stored as just "ATest.php".
            PhpUnitConfigHelper.PrepareConfigFile(null, tmp, new[] { Path.Combine(_root, "ATest.php") });

            var doc = new XmlDocument();
            doc.Load(tmp);
            Assert.Equal("phpunit", doc.DocumentElement.Name);
            Assert.Equal("ATest.php", doc.SelectSingleNode("/phpunit/testsuites/testsuite[@name='PhpTools_TestSuite']/file").InnerText);
        }
        /// <summary>
        /// Records started tests, results and messages. The other callbacks do nothing, and
        /// launching a process returns 0.
        /// </summary>
        sealed class Handle : IFrameworkHandle
        {
            public readonly List<TestCase> Started = new List<TestCase>();
            public readonly List<TestResult> Results = new List<TestResult>();
            public readonly List<string> Messages = new List<string>();
            public bool EnableShutdownAfterTestRun { get; set; }
            public void RecordStart(TestCase testCase) => Started.Add(testCase);
            public void RecordResult(TestResult testResult) => Results.Add(testResult);
            public void RecordEnd(TestCase testCase, TestOutcome outcome) { }
            public void RecordAttachments(IList<AttachmentSet> attachmentSets) { }
            public void SendMessage(TestMessageLevel testMessageLevel, string message) => Messages.Add(message);
            public int LaunchProcessWithDebuggerAttached(string filePath, string workingDirectory, string arguments, IDictionary<string, string> environmentVariables) => 0;
        }

        /// <summary>Parses TeamCity <paramref name="output"/> of a run of <paramref name="xml"/> as the adapter does.</summary>
        static Handle Listen(string output, PhpTestingConfig config, string xml)
        {
            var handle = new Handle();
            using (var reader = new StreamReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(output))))
            {
                // The listener gets xml + ".tmp", matching the prepared configuration's name that
                // appears in the first suite line. CanceledFunc always returns false, so parsing
                // runs to the end of the output.
                new TeamCityListener(reader, handle, config, xml + ".tmp") { CanceledFunc = () => false }.Parse();
            }
            return handle;
        }

        [Fact]
        public void TeamCityOutputIsReportedAsResultsOfTheDiscoveredTests()
        {
            var (xml, source, testFile) = Project();
            var sink = new Sink();
            new PhpTestDiscoverer().DiscoverTests(new[] { source }, null, null, sink);
            // Builds the run settings from the configuration, the discovered tests and the source,
            // so that results can be matched back to discovered test cases.
            var config = new PhpTestingConfig().WithPhpUnit(new PhpUnitConfig(xml), sink.Tests, source);

            // The output holds a banner line, nested suite starts, one passing test, and one
            // failing data-set run. The failing run's message escapes a newline as "|n", and its
            // details list a vendor frame before the test file's frame.
            var output = string.Join("\n", new[]
            {
                "PHPUnit 9.6.19 by Sebastian Bergmann and contributors.",
                $"##teamcity[testSuiteStarted name='{xml}.tmp' flowId='1']",
                "##teamcity[testSuiteStarted name='PhpTools_TestSuite' flowId='1']",
                $"##teamcity[testSuiteStarted name='Shop\\Tests\\CartTest' locationHint='php_qn://{testFile}::\\Shop\\Tests\\CartTest' flowId='1']",
                $"##teamcity[testStarted name='testAddsItems' locationHint='php_qn://{testFile}::\\Shop\\Tests\\CartTest::testAddsItems' flowId='1']",
                "##teamcity[testFinished name='testAddsItems' duration='5' flowId='1']",
                $"##teamcity[testStarted name='removes_items with data set #1' locationHint='php_qn://{testFile}::\\Shop\\Tests\\CartTest::removes_items' flowId='1']",
                $"##teamcity[testFailed name='removes_items with data set #1' message='Failed asserting that 1 is 2.|nExpected' details=' /p/vendor/phpunit/Assert.php:10|n {testFile}:14|n' duration='7' flowId='1']",
                "##teamcity[testFinished name='removes_items with data set #1' duration='7' flowId='1']",
                "##teamcity[testSuiteFinished name='Shop\\Tests\\CartTest' flowId='1']",
                "##teamcity[testCount count='2' flowId='1']",
            });

            var handle = Listen(output, config, xml);

            // each result names a discovered test, a data set folds into its test
            Assert.Equal(2, handle.Results.Count);
            var discovered = sink.Tests.Select(t => t.FullyQualifiedName).ToList();
            Assert.All(handle.Results, r => Assert.Contains(r.TestCase.FullyQualifiedName, discovered));

            var passed = handle.Results[0];
            Assert.Equal(TestOutcome.Passed, passed.Outcome);
            // The duration attribute is read as milliseconds: '5' becomes 5 ms.
            Assert.Equal(TimeSpan.FromMilliseconds(5), passed.Duration);

            // the message is unescaped; the trace points at the first frame outside vendor/
            var failed = handle.Results[1];
            Assert.Equal(TestOutcome.Failed, failed.Outcome);
            Assert.Equal("Failed asserting that 1 is 2.\nExpected", failed.ErrorMessage);
            // The trace uses the test file frame "{testFile}:14" and skips the vendor frame before
            // it.
            Assert.Equal($"at removes_items with data set #1 in {testFile}:line 14\n", failed.ErrorStackTrace);

            // lines that are no service messages are passed on as they are
            Assert.Contains("PHPUnit 9.6.19 by Sebastian Bergmann and contributors.", handle.Messages);
        }

        [Fact]
        public void AFailureWhoseFrameHasNoLineNumberDoesNotStopTheRun()
        {
            var (xml, source, _) = Project();
            // No discovered tests are given, so results here do not depend on discovery.
            var config = new PhpTestingConfig().WithPhpUnit(new PhpUnitConfig(xml), new TestCase[0], source);
            // The failure's only frame, " C:\p\tests\CartTest.php", has no ":line" part.
            var output = string.Join("\n", new[]
            {
                "##teamcity[testStarted name='testAddsItems' locationHint='php_qn://CartTest.php::testAddsItems' flowId='1']",
                "##teamcity[testFailed name='testAddsItems' message='Failed' details=' C:\\p\\tests\\CartTest.php|n' duration='1' flowId='1']",
                "##teamcity[testStarted name='removes_items' locationHint='php_qn://CartTest.php::removes_items' flowId='1']",
                "##teamcity[testFinished name='removes_items' duration='1' flowId='1']",
            });

            var handle = Listen(output, config, xml);

            // the failure has no trace, and the tests after it still report
            Assert.Equal(new[] { TestOutcome.Failed, TestOutcome.Passed }, handle.Results.Select(r => r.Outcome).ToArray());
        }
    }
}
