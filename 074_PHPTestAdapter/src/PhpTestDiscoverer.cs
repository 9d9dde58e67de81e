/*
 * Finds tests in PHP source files and turns them into test platform TestCase objects.
 * DiscoverTests sends each path through CreateTestCases, which asks PhpTestParser.IsTestFile how
 * to treat it. A PHPT file yields at most one case, read from its header. A PhpUnit file is
 * parsed: TypesSink collects the declared types, and GetTestCases keeps the public test methods of
 * non-abstract test classes. Parser errors are dropped by EmptyErrorSink, and the executor turns
 * the display names built here into PhpUnit filter patterns.
 */
namespace PHP.TestAdapter
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.VisualStudio.TestPlatform.ObjectModel;
    using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
    using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
    using PHP.Core;
    using PHP.Core.AST;

    /// <summary>
    /// Discovers PhpUnit tests in a code file. 
    /// </summary>
    [DefaultExecutorUri(Constants.ExecutorUriString)]
    [ExtensionUri(Constants.ExecutorUriString)]
    [FileExtension(".php")]
    [FileExtension(".test")]
    [FileExtension(".phpt")]
    public class PhpTestDiscoverer : ITestDiscoverer
    {
        private static QualifiedName PhpUnitTestCaseClassName = new QualifiedName(new Name("PHPUnit_Framework_TestCase"));
        /// <summary>
        /// Compared by qualified name in IsTestClass against each entry of a class's implements
        /// list; a class implementing it counts as a test class whatever its base class is.
        /// </summary>
        private static QualifiedName PhpUnitTestInterfaceName = new QualifiedName(new Name("PHPUnit_Framework_Test"));

        /// <summary>
        /// PHP code error sink that ignores all error messages.
        /// </summary>
        private sealed class EmptyErrorSink : ErrorSink
        {
            /// <summary>
            /// Drops every reported message, so discovery works only from whatever declarations the
            /// parser still reduces.
            /// </summary>
            protected override bool Add(int id, string message, ErrorSeverity severity, int group, string fullPath, ErrorPosition pos)
            {
                return true;
            }
        }

        /// <summary>
        /// PHP code process sink that build a list of declared types.
        /// </summary>
        private sealed class TypesSink : PHP.Core.Parsers.IReductionsSink
        {
            /// <summary>
            /// Created on the first reduced type, so it stays null for a file declaring no types;
            /// CreatePhpUnitTestCases checks for null, not for an empty list.
            /// </summary>
            private List<TypeDecl> _types = null;
            public IEnumerable<TypeDecl> Types { get { return _types; } }

            public void FunctionDeclarationReduced(PHP.Core.Parsers.Parser parser, FunctionDecl decl)
            {
            }

            public void GlobalConstantDeclarationReduced(PHP.Core.Parsers.Parser parser, GlobalConstantDecl decl)
            {
            }

            public void InclusionReduced(PHP.Core.Parsers.Parser parser, IncludingEx decl)
            {
            }

            /// <summary>
            /// Called by the parser during ParseCode for each type declaration it reduces, so Types
            /// is filled by the time ParseCode returns.
            /// </summary>
            public void TypeDeclarationReduced(PHP.Core.Parsers.Parser parser, TypeDecl decl)
            {
                if (_types == null) _types = new List<TypeDecl>();
                _types.Add(decl);
            }

            public void LambdaFunctionReduced(PHP.Core.Parsers.Parser parser, LambdaFunctionExpr decl)
            {
            }

            public void NamespaceDeclReduced(PHP.Core.Parsers.Parser parser, NamespaceDecl decl)
            {
            }
        }

        /// <summary>
        /// Cases reach the sink as the lazy sequence is enumerated, so each file is read and parsed
        /// inside this loop, one after another.
        /// </summary>
        public void DiscoverTests(IEnumerable<string> sources, IDiscoveryContext discoveryContext, IMessageLogger logger, ITestCaseDiscoverySink discoverySink)
        {
            foreach (var test in PhpTestDiscoverer.DiscoverTests(sources))
            {
                discoverySink.SendTestCase(test);
            }
        }

        /// <summary>
        /// Lazy: nothing is read until enumerated, and a source can contribute zero, one or many
        /// cases. An IO exception from reading a PhpUnit file surfaces to whoever enumerates.
        /// </summary>
        public static IEnumerable<TestCase> DiscoverTests(IEnumerable<string> sources)
        {
            return sources.SelectMany<string, TestCase>(source => CreateTestCases(source));
        }

        private static IEnumerable<TestCase> CreateTestCases(string sourcepath)
        {
            // Any classification other than PHPT or PhpUnit falls through to the empty sequence.
            var testType = PhpTestParser.IsTestFile(sourcepath);
            switch (testType)
            {
                case PhpTestParser.TestType.PHPT:
                    var test = GetTestCaseFromPHPT(sourcepath);
                    // A null case (bad header or read failure) breaks out and also ends in the
                    // empty sequence.
                    if (test != null) return new[] { test };
                    break;
                case PhpTestParser.TestType.PhpUnit:
                    var code = File.ReadAllText(sourcepath);
                    return CreatePhpUnitTestCases(code, sourcepath);
            }

            return Enumerable.Empty<TestCase>();
        }

        private static IEnumerable<TestCase> CreatePhpUnitTestCases(string code, string sourcepath)
        {
            if (code == null)
                throw new ArgumentNullException("code");
            if (sourcepath == null)
                throw new ArgumentNullException("sourcepath");

            TypesSink phpcode = new TypesSink();
            // The path is split into its directory and file name for the source file. Parsing uses
            // classic PHP with short open tags and starts in the lexer's INITIAL state, and
            // reductions go to phpcode while errors go nowhere.
            SourceUnit unit = CodeSourceUnit.ParseCode(code,
                new PhpSourceFile(new FullPath(Path.GetDirectoryName(sourcepath)), new RelativePath(Path.GetFileName(sourcepath))),
                new EmptyErrorSink(),
                phpcode,
                LanguageFeatures.ClassicPhp | LanguageFeatures.ShortOpenTags,
                PHP.Core.Parsers.Lexer.LexicalStates.INITIAL);

            // Each collected type is expanded lazily through the GetTestCases iterator; a null
            // unit or no types gives no cases.
            if (unit != null && phpcode.Types != null)
                return phpcode.Types.SelectMany(t => GetTestCases(t, unit, sourcepath));
            return Enumerable.Empty<TestCase>();
        }

        private static TestCase GetTestCaseFromPHPT(string filename)
        {
            string fqn = null;

            try
            {
                using (StreamReader reader = new StreamReader(filename))
                {
                    string testLine = reader.ReadLine();

                    if (testLine == "--TEST--")
                    {
                        fqn = reader.ReadLine();
                        if (!string.IsNullOrWhiteSpace(fqn))
                        {
                            var dispname = fqn.Trim();
                            var testCase = new TestCase(filename, Constants.ExecutorUri, filename)
                            {
                                CodeFilePath = filename,
                                LineNumber = 2,
                                DisplayName = dispname,
                            };
                            return testCase;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Abstract classes are never test classes. Otherwise a class qualifies either by the base
        /// class rule or by implementing PHPUnit_Framework_Test without generic parameters;
        /// anything else returns false.
        /// </summary>
        private static bool IsTestClass(TypeDecl type)
        {
            if ((type.MemberAttributes & PHP.Core.Reflection.PhpMemberAttributes.Abstract) != 0)
                return false;

            if (type.BaseClassName.HasValue)
            {
                var qname = type.BaseClassName.Value;
                // Only the last segment of the base name is checked, case-insensitively, for
                // "test": PHPUnit_Framework_TestCase and MyTestBase qualify, and so does any name
                // merely containing those letters, such as Contest.
                if (qname.QualifiedName.Name.Value.IndexOf("test", StringComparison.OrdinalIgnoreCase) >= 0 && qname.GenericParams.Length == 0)
                    return true;
            }

            if (type.ImplementsList.Length > 0)
            {
                if (type.ImplementsList.Any(qname => qname.QualifiedName == PhpUnitTestInterfaceName && qname.GenericParams.Length == 0))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Collects a list of test cases (methods) in a class declaration.
        /// </summary>
        private static IEnumerable<TestCase> GetTestCases(TypeDecl type, SourceUnit unit, string codeFilePath)
        {
            // Lazy iterator: nothing is logged or built until the caller enumerates, and a
            // non-test class yields nothing.
            if (IsTestClass(type))
            {
                Logger.Log("Discovering tests in class " + type.Name);

                // Only methods declared directly in this class are checked; IsTestMethod decides
                // which of them qualify.
                foreach (var method in type.Members.OfType<MethodDecl>().Where(IsTestMethod))
                {
                    var fqn = FullyQualifiedName(type, method);
                    var dispName = DisplayName(type, method);

                    // The dotted name, e.g. "FooTest.testBar", has the same shape
                    // PhpUnitOutputParser builds from "Ns\Class::method" output. It is what
                    // config.GetTestCaseByQualifiedName is asked for there.
                    var test = new TestCase(fqn, Constants.ExecutorUri, codeFilePath)
                    {
                        CodeFilePath = codeFilePath,
                        LineNumber = unit.GetLineFromPosition(method.Span.Start) + 1,
                        DisplayName = dispName,
                    };

                    // Adds traits from the method's PHPDoc groups to test.Traits before the case
                    // is handed out.
                    AddCategoryTraits(method, test);

                    Logger.Log("Created test case: {0}, {1}", test.FullyQualifiedName, test.Source);

                    yield return test;
                }
            }
        }

        /// <summary>
        /// Creates a fully qualified name of a test method in form of "Namespace.Class.Method".
        /// </summary>
        /// <param name="type">A class that contains the test method.</param>
        /// <param name="method">The test method.</param>
        /// <returns>A fully qualified name.</returns>
        private static string FullyQualifiedName(TypeDecl type, MethodDecl method)
        {
            // Without a namespace, class FooTest and method testBar give "FooTest.testBar".
            string fqn = string.Empty;

            // namespace:
            if (type.Namespace != null)
            {
                var ns = type.Namespace.QualifiedName;
                // When the namespace name is simple, nothing is prefixed. Otherwise only its
                // Namespaces parts are joined with dots, followed by a dot.
                if (!ns.IsSimpleName)
                    fqn = string.Join(".", type.Namespace.QualifiedName.Namespaces) + '.';
            }

            // class name
            fqn += type.Name + ".";

            // method:
            fqn += method.Name;

            return fqn;
        }

        /// <summary>
        /// Creates a display name of a test method in form of "ClassName::Method".
        /// </summary>
        /// <param name="type">A class that contains the test method.</param>
        /// <param name="method">The test method.</param>
        /// <returns>A display name consisting of the class name and method name.</returns>
        private static string DisplayName(TypeDecl type, MethodDecl method)
        {
            // Gives "FooTest::testBar"; the executor turns this string into a regex for PhpUnit's
            // --filter.
            string disp = type.Name + "::" + method.Name;

            if (type.Namespace != null)
            {
                var ns = type.Namespace.QualifiedName;
                // The namespace's QualifiedName is prepended as-is, with no separator added here.
                if (!ns.IsSimpleName)
                    disp = type.Namespace.QualifiedName + disp;
            }

            return disp;
        }

        /// <summary>
        /// Adds Traits to test case from PHPDoc of the specified method.
        /// </summary>
        private static void AddCategoryTraits(MethodDecl method, TestCase test)
        {
            // Traits are written straight into test.Traits by PhpDocHelper.
            PhpDocHelper.GetGroupTraits(method, test.Traits);
        }

        private static bool IsTestMethod(MethodDecl method)
        {
            // Private and protected methods are excluded even when named or tagged as tests.
            if ((method.Modifiers & (PHP.Core.Reflection.PhpMemberAttributes.Private | PHP.Core.Reflection.PhpMemberAttributes.Protected)) != 0)
                return false;

            // The name check is case-sensitive, so "testBar" qualifies and "TestBar" does not. The
            // PHPDoc check is a plain substring search, so any tag beginning with "@test" also
            // qualifies.
            return method.Name.Value.StartsWith("test", StringComparison.Ordinal) || (method.PHPDoc != null && method.PHPDoc.PHPDocPreview.IndexOf("@test", StringComparison.Ordinal) >= 0);
        }
    }
}
