/*
 * Finds PHPUnit tests for the test platform by parsing each source PHP file into a syntax tree and
 * turning the public test methods of concrete test classes into TestCase objects. Each discovery
 * call reads the run configuration once and loads the test suites from its config file. It then
 * reads each source file, skips any whose text lacks the word "test", and parses the rest. Class
 * declarations are collected at top level and inside namespace blocks, then filtered by naming,
 * inheritance and PHPDoc rules. The executor calls the same static DiscoverTests when asked to run
 * whole sources, so both paths build test names the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    /// <summary>
    /// Discovers unit tests based on https://github.com/sebastianbergmann/phpunit/
    /// </summary>
    [FileExtension(".php")]
    [FileExtension(".test")]
    [DefaultExecutorUri("executor://php-tools")]
    [ExtensionUri("executor://php-tools")]
    public class PhpTestDiscoverer : ITestDiscoverer
    {

        // Reduces the chance of a false poistive
        private static QualifiedName PhpUnitTestCaseClassName = new QualifiedName(new Name("PHPUnit_Framework_TestCase"));
        /// <summary>
        /// IsTestClass compares this with QualifiedName equality against each implemented
        /// interface, so only an exact match counts.
        /// </summary>
        private static QualifiedName PhpUnitTestInterfaceName = new QualifiedName(new Name("PHPUnit_Framework_Test"));

        #region Discoverer

        /// <summary>
        /// The sink receives each test case as it is produced, so file reading and parsing happen
        /// lazily inside this loop. The context and logger are not consulted.
        /// </summary>
        public void DiscoverTests(IEnumerable<string> sources, IDiscoveryContext discoveryContext, Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging.IMessageLogger logger, ITestCaseDiscoverySink discoverySink)
        {
            foreach(var test in DiscoverTests(sources))
                discoverySink.SendTestCase(test);
        }

        #endregion Discoverer

        /// <summary>
        /// The configuration and suite list are fetched once per call and captured by SelectMany,
        /// which is lazy: no source file is read until the caller enumerates the result.
        /// </summary>
        internal static IEnumerable<TestCase> DiscoverTests(IEnumerable<string> sources)
        {
            var config = ProcessPipe.PipeClient.GetConfigutation();
            var testSuites = PHPUnitHelper.LoadTestSuites(config.ConfigFile);
            return sources.SelectMany(source => CreateTestCases(source, testSuites));
        }

        /// <summary>
        /// Only files the helper treats as PHP are read. Any other path, or a file that cannot be
        /// read, yields an empty sequence, and discovery of the remaining sources goes on.
        /// </summary>
        private static IEnumerable<TestCase> CreateTestCases(string sourcepath, IEnumerable<PHPUnitHelper.TestSuiteHelper> testSuites)
        {
            if (PHPUnitHelper.IsPhpFile(sourcepath))
            {
                try
                {
                    string code = File.ReadAllText(sourcepath);
                    return CreatePhpUnitTestCases(code, sourcepath, testSuites);
                }
                catch
                {
                    // Ignore read / parse errors.
                }
            }
            return Enumerable.Empty<TestCase>();
        }

        /// <summary>
        /// Recurses into namespace bodies so that types in several namespace blocks of one file are
        /// all found. Any other kind of statement, and everything inside it, is ignored.
        /// </summary>
        private static List<NamedTypeDecl> SelectTypes(IEnumerable<Statement> stmts)
        {
            var list = new List<NamedTypeDecl>();
            foreach (var stmt in stmts)
            {
                if (stmt is NamedTypeDecl)
                {
                    list.Add((NamedTypeDecl)stmt);
                }
                else if (stmt is NamespaceDecl)
                {
                    list.AddRange(SelectTypes(((NamespaceDecl)stmt).Body.Statements));
                }
            }

            return list;
        }

        /// <summary>
        /// A null argument throws, but the caller's catch turns that into no tests for the file.
        /// Parse failures and a missing tree also end in an empty sequence.
        /// </summary>
        private static IEnumerable<TestCase> CreatePhpUnitTestCases(string code, string sourcepath, IEnumerable<PHPUnitHelper.TestSuiteHelper> testSuites)
        {
            if (code == null)
            {
                throw new ArgumentNullException("code");
            }
            if (sourcepath == null)
            {
                throw new ArgumentNullException("sourcepath");
            }

            // quick test to see if we need to ast walk this doc.
            if (code.IndexOf("test", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    // The test cases are built into a list here, so an exception thrown while
                    // creating them is caught by this try block.
                    var unit = CodeSourceUnit.ParseCode(code, sourcepath, null, null, (LanguageFeatures)496, Lexer.LexicalStates.INITIAL);
                    // Parsing can yield no unit or no tree; both cases fall through to the empty
                    // result.
                    if (unit != null && unit.Ast != null)
                    {
                        var types = SelectTypes(unit.Ast.Statements);
                        // The suite is chosen by the file's path, so every test from this file
                        // gets the same Suite trait.
                        var testSuite = PHPUnitHelper.FindTestSuite(sourcepath, testSuites);
                        return types.SelectMany(t => GetTestCases(t, unit, sourcepath, testSuite)).ToList();
                    }
                }
                catch { }
            }

            return Enumerable.Empty<TestCase>();
        }

        private static TestCase GetTestCaseFromPHPT(string filename)
        {
            // Format is
            // --TEST--
            // Test Name
            // --FILE--
            // <?php code
            // -- EXPECT--
            // expected output
            try
            {
                using (var reader = new StreamReader(filename))
                {
                    string line = reader.ReadLine();
                    if (line == "--TEST--")
                    {
                        string testName = reader.ReadLine();
                        if (!string.IsNullOrWhiteSpace(testName))
                        {
                            string name = filename;
                            string displayname = testName.Trim();
                            return new TestCase(name, Constants.ExecutorUri, filename)
                            {
                                CodeFilePath = filename,
                                LineNumber = 2,
                                DisplayName = displayname,
                            };
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Works only from names seen in the tree; base classes are not resolved. Abstract classes
        /// are rejected first, then the name must end in "test" in any case. A base class whose
        /// name contains "test" anywhere is accepted, and otherwise an exact PHPUnit test interface
        /// match is needed. Example: FooTest extends TestCase passes, FooTest extends Base with no
        /// interfaces fails, and Helper extends TestCase fails on its name.
        /// </summary>
        private static bool IsTestClass(TypeDecl type)
        {
            if ((type.MemberAttributes & Renvilia.PHP.Syntax.PhpMemberAttributes.Abstract) != 0)
            {
                return false;// skip abstract classes
            }

            if (!type.Name.Name.Value.EndsWith("test", StringComparison.OrdinalIgnoreCase))
            {
                return false;// required *Test suffix
            }
            if (type.BaseClass != null && 
                type.BaseClass.ClassName.Name.Value.IndexOf("test", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return true;
            }
            if (type.ImplementsList.Length > 0)
            {
                if (type.ImplementsList.Any(iname => iname.ClassName == PhpUnitTestInterfaceName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This is a lazy iterator, so a class that fails IsTestClass yields nothing. Each test
        /// method becomes one TestCase whose Name has the dotted form that the output parser also
        /// builds from PHPUnit's test names.
        /// </summary>
        private static IEnumerable<TestCase> GetTestCases(TypeDecl type, SourceUnit unit, string codeFilePath, PHPUnitHelper.TestSuiteHelper testSuite)
        {
            if (!IsTestClass(type))
            {
                yield break;
            }

            var methods = type.Members.OfType<MethodDecl>().Where(IsTestMethod);
            foreach (var method in methods)
            {
                // Fully qualified name: Namespace.Namespace....TypeName.MethodName
                string name = FullyQualifiedName(type, method);// unique identifier of the test
                string displayname = DisplayName(type, method);// displayed in test explorer

                var test = new TestCase(name, Constants.ExecutorUri, codeFilePath)
                {
                    CodeFilePath = codeFilePath,
                    // PhpUnit can't really provide anything more specific than the method as the outcome of tests is
                    // separated by /test/path/to/file.php::ClassName.MethodName
                    LineNumber = unit.GetLineFromPosition(method.Span.Start) + 1,
                    DisplayName = displayname,
                };

                // Traits are added before the test is yielded, so they are present on first
                // enumeration.
                AddCategoryTraits(method, test, testSuite);

                yield return test;
            }
        }

        /// <summary>
        /// Example: method testBar of class FooTest in namespace App\Tests gives
        /// App.Tests.FooTest.testBar. Without a namespace it gives FooTest.testBar.
        /// </summary>
        private static string FullyQualifiedName(TypeDecl type, MethodDecl method)
        {
            var fqn = string.Empty;
            if (type.ContainingNamespace != null)
            {
                fqn = string.Join(".", type.ContainingNamespace.QualifiedName.QualifiedName.Namespaces) + ".";
            }
            fqn += type.Name + ".";
            fqn += method.Name;
            return fqn;
        }

        /// <summary>
        /// The executor builds its --filter pattern from this label, so changing the format changes
        /// which tests PHPUnit runs.
        /// </summary>
        private static string DisplayName(TypeDecl type, MethodDecl method)
        {
            var displayname = type.Name + "::" + method.Name;
            if (type.ContainingNamespace != null)
            {
                displayname = type.ContainingNamespace.QualifiedName.ToString() + displayname;
            }
            return displayname;
        }

        /// <summary>
        /// A null suite, or a suite without a name, adds no Suite trait.
        /// </summary>
        private static void AddCategoryTraits(MethodDecl method, TestCase test, PHPUnitHelper.TestSuiteHelper testSuite)
        {
            PhpDocHelper.GetGroupTraits(method, test.Traits);
            if (testSuite != null && testSuite.Name != null)
                test.Traits.Add("Suite", testSuite.Name);
        }

        private static bool IsTestMethod(MethodDecl method)
        {
            if ((method.Modifiers & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected)) != 0)
            {
                return false; // skip private and protected methods
            }
            return method.Name.Name.Value.StartsWith("test", StringComparison.Ordinal) || // MethodName for name only test
                (method.PHPDoc != null && method.PHPDoc.GetElement<Renvilia.PHP.Syntax.PHPDocBlock.TestTag>() != null); // @test
        }
    }
}
