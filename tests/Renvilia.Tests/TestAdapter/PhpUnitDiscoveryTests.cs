/*
 * Checks PHPUnit test discovery against small projects written into a temp folder. A phpunit.xml
 * names the suites, TestCaseDiscoverer reads the files those suites select and yields one test per
 * qualifying method, and PhpUnitParser reads the suite definitions and matches files to them. Each
 * test writes its PHP files and its configuration before it enumerates anything. A subclass turns
 * on Pest-style discovery, where tests are function calls rather than methods. The Pest tests show
 * that such calls are skipped by default and, when enabled, are named through their describe
 * chain.
 */
using System;
using System.IO;
using System.Linq;
using Renvilia.PHP.TestAdapter.PHPUnit;
using Xunit;

namespace Renvilia.Tests.TestAdapter
{
    public class PhpUnitDiscoveryTests : TestFolder
    {
        /// <summary>
        /// Each test gets its own temp root, and tests/Unit is created up front so the default
        /// suite directory exists.
        /// </summary>
        public PhpUnitDiscoveryTests() : base("phpunit-discovery-")
        {
            Directory.CreateDirectory(Path.Combine(_root, "tests", "Unit"));
        }

        /// <summary>
        /// Writes phpunit.xml at the root and returns its full path. The default declares one suite
        /// named unit over files under tests that end in Test.php, and its bootstrap is the path
        /// SuitesAreReadFromTheConfiguration expects back, resolved against the root.
        /// </summary>
        string Config(string suites = "<testsuite name=\"unit\"><directory suffix=\"Test.php\">tests</directory></testsuite>")
            => Write("phpunit.xml", $"<?xml version=\"1.0\"?>\n<phpunit bootstrap=\"vendor/autoload.php\"><testsuites>{suites}</testsuites></phpunit>");

        const string CalculatorTest = @"<?php
namespace App\Tests\Unit;

use PHPUnit\Framework\TestCase;
use PHPUnit\Framework\Attributes\Test;
use PHPUnit\Framework\Attributes\Group;

/**
 * @group math
 */
final class CalculatorTest extends TestCase
{
    public function testAdds(): void {}

    /**
     * @test
     */
    public function subtracts(): void {}

    #[Test]
    #[Group('fast')]
    public function multiplies(): void {}

    #[\PHPUnit\Framework\Attributes\Small]
    public function testDivides(): void {}

    public function helper(): void {}

    protected function testProtected(): void {}

    private function testPrivate(): void {}
}

abstract class BaseTest extends TestCase
{
    public function testInherited(): void {}
}

class Calculator
{
    public function testLooksLikeATest(): void {}
}

class LooseTest
{
    public function testWithoutBase(): void {}
}

class IntegrationTest extends MyTestBase
{
    public function testThroughOwnBase(): void {}
}
";

        [Fact]
        public void FindsTheTestMethodsOfTestClasses()
        {
            // Keep the returned full path, because discovered tests report it as FileName.
            var file = Write(Path.Combine("tests", "Unit", "CalculatorTest.php"), CalculatorTest);
            var tests = new TestCaseDiscoverer(Config()).EnumerateTests().ToList();

            // test* methods, @test, #[Test]; not protected, private or helper methods;
            // not abstract classes, classes not named *Test, or *Test classes without a test base
            Assert.Equal(
                new[] { "multiplies", "subtracts", "testAdds", "testDivides", "testThroughOwnBase" },
                tests.Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray());

            var adds = tests.Single(t => t.Name == "testAdds");
            Assert.Equal(file, adds.FileName);
            Assert.Equal(13, adds.LineNumber);
            // Container is the declaring class, and its name reads as the bare identifier without
            // the namespace.
            Assert.Equal("CalculatorTest", adds.Container.Name.Name.Value);
            Assert.Equal("unit", Assert.Single(adds.TestSuites).Name);

            // groups come from the class doc comment and the attributes
            Assert.Equal(new[] { "math" }, adds.Groups);
            // multiplies gets fast from its Group attribute and math from the class doc comment;
            // order is not asserted, so both lists are sorted.
            Assert.Equal(new[] { "fast", "math" }, tests.Single(t => t.Name == "multiplies").Groups.OrderBy(g => g).ToArray());
            // The Small attribute, written fully qualified, shows up as the lowercase group small.
            Assert.Equal(new[] { "math", "small" }, tests.Single(t => t.Name == "testDivides").Groups.OrderBy(g => g).ToArray());
        }

        [Fact]
        public void OnlyFilesOfTheSuitesAreRead()
        {
            var calculator = Write(Path.Combine("tests", "Unit", "CalculatorTest.php"), CalculatorTest);
            // These are copies of the same class: Helper.php lies in tests but lacks the Test.php
            // suffix, SrcTest.php has the suffix but lies outside tests, and ListedTest.php lies
            // outside tests but is named by a file element.
            Write(Path.Combine("tests", "Unit", "Helper.php"), CalculatorTest.Replace("CalculatorTest", "OtherTest"));
            Write(Path.Combine("src", "SrcTest.php"), CalculatorTest.Replace("CalculatorTest", "SrcTest"));
            var listed = Write(Path.Combine("extra", "ListedTest.php"), CalculatorTest.Replace("CalculatorTest", "ListedTest"));

            var config = Config("<testsuite name=\"unit\"><directory suffix=\"Test.php\">tests</directory></testsuite>"
                + "<testsuite name=\"extra\"><file>extra/ListedTest.php</file></testsuite>");
            var tests = new TestCaseDiscoverer(config).EnumerateTests().ToList();

            // Only the two files the suites select yield tests; Distinct collapses each file's
            // several tests to one path.
            Assert.Equal(new[] { calculator, listed }.OrderBy(n => n, StringComparer.Ordinal), tests.Select(t => t.FileName).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToArray());
            // A file reached through a file element belongs to that suite only.
            Assert.Equal("extra", Assert.Single(tests.First(t => t.FileName == listed).TestSuites).Name);
        }

        [Fact]
        public void SuitesAreReadFromTheConfiguration()
        {
            Directory.CreateDirectory(Path.Combine(_root, "modules"));
            Directory.CreateDirectory(Path.Combine(_root, "models"));
            // This suite uses tests/ with a trailing slash and prefix Unit, a wildcard mod* that
            // matches the modules and models folders just created, and a single file, followed by
            // a second suite with no entries.
            var config = Config("<testsuite name=\"all\"><directory prefix=\"Unit\">tests/</directory><directory>mod*</directory><file>one.php</file></testsuite><testsuite name=\"empty\"></testsuite>");

            // The bootstrap path comes back through the out parameter, resolved against the
            // configuration's folder.
            var suites = PhpUnitParser.GetTestSuites(config, out var bootstrap);

            Assert.Equal(Path.Combine(_root, "vendor", "autoload.php"), bootstrap);
            // The empty suite is dropped, so only the all suite remains.
            var suite = Assert.Single(suites);
            Assert.Equal("all", suite.Name);
            // Relative file entries come back as full paths under the root.
            Assert.Contains(Path.Combine(_root, "one.php"), suite.Files);

            // The first directory is the tests entry; the count of 3 checked below is tests plus
            // modules and models from mod*.
            var tests = suite.Directories.First();
            // The trailing slash is gone from the stored full path.
            Assert.Equal(Path.Combine(_root, "tests"), tests.FullPath);
            Assert.Equal("Unit", tests.Prefix);
            // With no suffix attribute, the parser's default suffix applies.
            Assert.Equal(PhpUnitParser.DefaultFileSuffix, tests.Suffix);
            // a wildcard gives a directory per match
            Assert.Equal(3, suite.Directories.Count);

            // A file under tests/Unit ending in Test.php belongs to exactly one suite, while
            // tests/Foo.php belongs to none.
            Assert.Single(PhpUnitParser.FindTestSuites(Path.Combine(_root, "tests", "Unit", "FooTest.php"), suites));
            Assert.Empty(PhpUnitParser.FindTestSuites(Path.Combine(_root, "tests", "Foo.php"), suites));
            // A configuration file that does not exist gives no suites rather than an exception.
            Assert.Empty(PhpUnitParser.GetTestSuites(Path.Combine(_root, "missing.xml"), out _));
        }

        /// <summary>
        /// Switches Pest discovery on through the protected override; the base discoverer leaves it
        /// off, as FindsPestTestsWhenAsked shows.
        /// </summary>
        sealed class PestDiscoverer : TestCaseDiscoverer
        {
            public PestDiscoverer(string config) : base(config) { }

            protected override bool DiscoverPestTests => true;
        }

        [Fact]
        public void FindsPestTestsWhenAsked()
        {
            // The file has top-level it and test calls, an it nested in describe, and a call named
            // helper that must not count.
            Write(Path.Combine("tests", "Unit", "MathTest.php"), @"<?php
it('adds', function () { expect(1 + 1)->toBe(2); });
test('subtracts', fn () => expect(1 - 1)->toBe(0));
describe('division', function () {
    it('divides', function () {});
});
helper('not a test', function () {});
");
            var config = Config();

            // The plain discoverer yields nothing here, because the file declares no test classes.
            Assert.Empty(new TestCaseDiscoverer(config).EnumerateTests());

            var tests = new PestDiscoverer(config).EnumerateTests().ToList();
            // An it call gets the it prefix and a test call keeps its bare description. Describe
            // labels are wrapped in backticks and joined by an arrow, and helper is ignored.
            Assert.Equal(new[] { "`division` → it divides", "it adds", "subtracts" }, tests.Select(t => t.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray());

            var adds = tests.Single(t => t.Name == "it adds");
            // A Pest test has no class, so Container is null while Method is still set.
            Assert.Null(adds.Container);
            Assert.NotNull(adds.Method);
            Assert.Equal(2, adds.LineNumber);
            // FakeContainerQN comes from the file path relative to the root, with the extension
            // dropped and backslash separators.
            Assert.Equal("tests\\Unit\\MathTest", adds.FakeContainerQN.ToString());
        }

        [Fact]
        public void NestedPestDescribesKeepEveryPrefix()
        {
            Write(Path.Combine("tests", "Unit", "MathTest.php"), @"<?php
describe('math', function () {
    describe('division', function () {
        it('divides', function () {});
    });
});
");
            var tests = new PestDiscoverer(Config()).EnumerateTests().ToList();
            // Each enclosing describe adds its own backticked label, outermost first.
            Assert.Equal("`math` → `division` → it divides", Assert.Single(tests).Name);
        }
    }
}
