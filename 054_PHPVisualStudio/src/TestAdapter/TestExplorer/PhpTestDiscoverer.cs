using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    /// <summary>
    /// Assigns assembly resolver on VisualStudio test adapter to find all missing dependencies.
    /// </summary>
    [FileExtension(".phpunit")]
    [DefaultExecutorUri("executor://php-tools")]
    [ExtensionUri("executor://php-tools")]
    public class PhpTestDiscoverer : ITestDiscoverer
    {
        static PhpTestDiscoverer()
        {
            AppDomain.CurrentDomain.AssemblyResolve += AssUtils.CurrentDomain_AssemblyResolve;
        }

        public void DiscoverTests(IEnumerable<string> sources, IDiscoveryContext discoveryContext, IMessageLogger logger, ITestCaseDiscoverySink discoverySink)
        {
            foreach (var test in PhpTestDiscoverer.DiscoverTests(sources))
                discoverySink.SendTestCase(test);
        }

        internal static IEnumerable<TestCase> DiscoverTests(IEnumerable<string> sources)
        {
            return sources.SelectMany(source =>
            {
                var phpunitPath = PHPUnitHelper.TryGetPhpUnitXmlPathFromSource(source);
                return CreateTestCases(source, phpunitPath);
            });
        }

        static Renvilia.PHP.TestAdapter.PHPUnit.TestCaseDiscoverer CreateTestCaseDiscoverer(string phpunitPath)
        {
            return new VsTestCaseDiscoverer(phpunitPath);
        }

        static IEnumerable<TestCase> CreateTestCases(string source, string phpunitPath)
        {
            if (string.IsNullOrEmpty(phpunitPath))
            {
                yield break;
            }

            var tmp = new StringBuilder();
            foreach (var test in CreateTestCaseDiscoverer(phpunitPath).EnumerateTests())
            {
                var fqn = FullyQualifiedName(tmp, phpunitPath, test);
                var displayName = DisplayName(test);
                var vstest = new TestCase(fqn, Constants.ExecutorUri, source)
                {
                    CodeFilePath = test.FileName,
                    LineNumber = test.LineNumber,
                    DisplayName = displayName,
                };
                AddCategoryTraits(vstest, test);
                yield return vstest;
            }
        }

        /// <summary>
        /// The fully qualified name is the PHPUnit path followed by a dot, the qualified name of the test container
        /// (or its substitute when the test has no container), another dot and the normalized test name.
        /// The fully qualified name must be not be case sensitive. It is converted and returned to lower case.
        /// </summary>
        /// <param name="test">Test</param>
        /// <returns>Fully qualified name</returns>
        static string FullyQualifiedName(StringBuilder sb, string phpunitPath, Renvilia.PHP.TestAdapter.PHPUnit.PhpUnitTestCase test)
        {
            sb.Clear();
            sb.Append(phpunitPath);
            sb.Append('.');
            var container = test.Container != null ? test.Container.QualifiedName : test.FakeContainerQN;
            sb.Append(container.ToString());
            sb.Append('.');
            sb.Append(StringUtils.NormalizeTestNameForFQN(test.Name));
            return sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Gets a display name which is the container class and method name of the test case.
        /// This is provided to the 'Go To Tests' command from VS editor tabs.
        /// </summary>
        static string DisplayName(Renvilia.PHP.TestAdapter.PHPUnit.PhpUnitTestCase test) => $"{(test.Container != null ? test.Container.QualifiedName : test.FakeContainerQN)}::{test.Name}";

        static void AddCategoryTraits(TestCase vstest, Renvilia.PHP.TestAdapter.PHPUnit.PhpUnitTestCase testcase)
        {
            foreach (var group in testcase.Groups)
                vstest.Traits.Add(new Trait("Group", group));

            foreach (var suite in testcase.TestSuites)
                if (!string.IsNullOrEmpty(suite.Name))
                    vstest.Traits.Add("Suite", suite.Name);
        }

        sealed class VsTestCaseDiscoverer : Renvilia.PHP.TestAdapter.PHPUnit.TestCaseDiscoverer
        {
            protected override bool DiscoverPestTests => true;

            protected override Renvilia.PHP.Syntax.Ast.TypeDecl ResolveClass(Renvilia.PHP.Syntax.QualifiedName qname)
            {
                return base.ResolveClass(qname);
            }

            protected override Renvilia.PHP.Syntax.Ast.GlobalCode ParseSourceFile(string fname)
            {
                return base.ParseSourceFile(fname);
            }

            public VsTestCaseDiscoverer(string phpunitXmlPath) : base(phpunitXmlPath)
            {
            }
        }
    }
}
