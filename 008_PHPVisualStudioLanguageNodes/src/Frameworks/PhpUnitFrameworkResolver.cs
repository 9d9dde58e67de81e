/*
 * Discovers PHPUnit test cases in a project by scanning parsed PHP files. ResolveFrameworks wraps
 * each project in a PhpUnitFrameworks object, which builds one TestCasesCache when the project is
 * a project container and hands that cache to each PhpUnitFramework it reports. The cache's
 * GetNodes turns a file's AST into TestCaseInfo entries for the public test methods of classes
 * judged to be tests, GetKey keys them by class and method name, and MergeNodes collapses entries
 * that share a key into one. PhpUnitFramework then exposes these entries as its TestCases and
 * passes the cache's Version through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    /// <summary>
    /// Finds PHPUnit projects.
    /// </summary>
    [Obsolete]
    internal sealed class PhpUnitFrameworkResolver : IPhpFrameworkResolver
    {
        /// <summary>
        /// Test case key.
        /// Value type holding all information used to identify a test case.
        /// </summary>
        struct TestCaseKey : IEquatable<TestCaseKey>
        {
            /// <summary>
            /// Two keys are equal only when both the qualified class name and the method name
            /// match; the file path plays no part, so identically named tests in different files
            /// share a key.
            /// </summary>
            public QualifiedName ClassName { get; set; }
            public Name MethodName { get; set; }

            public TestCaseKey(TypeDecl t, MethodDecl m)
            {
                ClassName = t.QualifiedName;
                MethodName = m.Name.Name;
            }

            public string FullyQualifiedName => GetFullyQualifiedName(ClassName, MethodName);

            /// <summary>
            /// Namespace segments, class name and method name are joined with dots; e.g.
            /// App\Tests\UserTest with testLogin gives "App.Tests.UserTest.testLogin", and a class
            /// without a namespace gives "UserTest.testLogin".
            /// </summary>
            public static string GetFullyQualifiedName(QualifiedName className, Name methodName)
            {
                if (className.IsSimpleName)
                {
                    return className.Name.Value + "." + methodName.Value;
                }

                // GetStringAndFree returns the pooled builder to the pool, so the builder must not
                // be touched after that call.
                var sb = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();

                // declaring type namespace
                foreach (var n in className.Namespaces)
                {
                    sb.Append(n.Value);
                    sb.Append('.');
                }

                // class name
                sb.Append(className.Name.Value);
                sb.Append('.');

                // methodName
                sb.Append(methodName.Value);

                return Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(sb);
            }

            /// <summary>
            /// Hashes the same two fields that Equals compares, so equal keys always produce the
            /// same hash.
            /// </summary>
            public override int GetHashCode() => ClassName.GetHashCode() ^ MethodName.GetHashCode();

            public override bool Equals(object obj) => obj is TestCaseKey k && Equals(k);

            public bool Equals(TestCaseKey other) => ClassName == other.ClassName && MethodName == other.MethodName;
        }

        /// <summary>
        /// Holds information about a TestCase.
        /// </summary>
        class TestCaseInfo : IEquatable<TestCaseInfo>, ITestCaseReference
        {
            public TestCaseInfo(MethodDecl method)
            {
                // Every other member is derived from the method declaration, so a null declaration
                // is rejected up front.
                TestMethod = method ?? throw new ArgumentNullException(nameof(method));
            }

            public MethodDecl TestMethod { get; set; }

            public string DisplayName => ContainingClass.QualifiedName.ToString(TestMethod.Name.Name, false);

            public string FullyQualifiedName => TestCaseKey.GetFullyQualifiedName(ContainingClass.QualifiedName, TestMethod.Name.Name);

            /// <summary>
            /// Resolved from the start of the method's span within its containing source unit.
            /// </summary>
            public int LineNumber => TestMethod.ContainingSourceUnit.GetLineFromPosition(TestMethod.Span.Start);

            public IEnumerable<string> TestGroups
            {
                get
                {
                    // Groups are read again from the method's doc comment on every access; a
                    // method with no doc comment yields an empty sequence.
                    var phpdoc = TestMethod.PHPDoc;
                    if (phpdoc == null)
                    {
                        return ArrayUtils.Empty<string>();
                    }
                    else
                    {
                        return GetTestGroups(phpdoc);
                    }
                }
            }

            static IEnumerable<string> GetTestGroups(IDocBlock phpdoc)
            {
                foreach (var tag in phpdoc)
                {
                    if (tag is GroupTag grouptag)
                    {
                        // @group groupname
                        if (!string.IsNullOrEmpty(grouptag.Group))
                        {
                            yield return grouptag.Group;
                        }
                    }
                    else if (tag is UnknownTag unknown)
                    {
                        // @large
                        // @medium
                        // @small
                        if (string.Equals(unknown.Name, "large", StringComparison.OrdinalIgnoreCase))
                        {
                            yield return "large";
                        }
                        else if (string.Equals(unknown.Name, "medium", StringComparison.OrdinalIgnoreCase))
                        {
                            yield return "medium";
                        }
                        else if (string.Equals(unknown.Name, "small", StringComparison.OrdinalIgnoreCase))
                        {
                            yield return "small";
                        }
                    }
                }
            }

            public string FilePath => TestMethod.ContainingSourceUnit.FilePath;

            public TypeDecl ContainingClass => TestMethod.ContainingType;

            public override bool Equals(object obj)
            {
                return obj is TestCaseInfo info && Equals(info);
            }

            public override int GetHashCode()
            {
                return TestMethod.Name.Name.GetHashCode() ^ ContainingClass.QualifiedName.GetHashCode();
            }

            public bool Equals(TestCaseInfo other)
            {
                // Unlike TestCaseKey, equality here also requires the same file path. The hash
                // covers only the method and class names, which stays consistent because equal
                // objects share both names.
                return TestMethod.Name.Name == other.TestMethod.Name.Name
                    && ContainingClass.QualifiedName == other.ContainingClass.QualifiedName
                    && FilePath == other.FilePath;
            }
        }

        /// <summary>
        /// Cached index of test cases within the project.
        /// </summary>
        sealed class TestCasesCache : ProjectTablesCache<TestCaseInfo, TestCaseKey>
        {
            readonly static QualifiedName PhpUnitTestCaseClassName = new QualifiedName(new Name("\\PHPUnit\\Framework\\TestCase"));

            readonly static QualifiedName PhpUnitTestInterfaceName = new QualifiedName(new Name("PHPUnit_Framework_Test"));
            readonly static QualifiedName PhpUnitTestInterfaceName60 = new QualifiedName(new Name("\\PHPUnit\\Framework\\Test"));

            /// <summary>
            /// Checks run in order. Abstract classes and traits are rejected, and the class name
            /// must end in "test" in any case. The class then qualifies if its base class's
            /// unqualified name contains "test", or else if it implements one of the two PHPUnit
            /// test interface names. E.g. UserTest extending TestCase passes, while UserTest with
            /// no base class and no listed interface fails.
            /// </summary>
            static bool IsTestClass(TypeDecl type)
            {
                if ((type.MemberAttributes & (PhpMemberAttributes.Abstract | PhpMemberAttributes.Trait)) != 0)
                {
                    return false;
                }

                // must be name ending with "Test"
                if (!type.Name.Name.Value.EndsWith("test", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // base class name contains "test"
                if (type.BaseClass != null)
                {
                    if (type.BaseClass.ClassName.Name.Value.IndexOf("test", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        return true;
                    }
                }

                // implements PHPUnit_Framework_Test or \PHPUnit\Framework\Test
                foreach (var x in type.ImplementsList)
                {
                    var qname = x.ClassName;
                    // Compared by QualifiedName equality against the two interface names declared
                    // above.
                    if (qname == PhpUnitTestInterfaceName || qname == PhpUnitTestInterfaceName60)
                    {
                        return true;
                    }
                }

                return false;
            }

            static bool IsTestMethod(MethodDecl method)
            {
                // public
                // containing Test*
                // or containing @test tag
                if ((method.Modifiers & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected | PhpMemberAttributes.Abstract)) == 0)
                {
                    return
                        method.Name.Name.Value.StartsWith("test", StringComparison.Ordinal) ||
                        method.PHPDoc?.GetElementOfType<TestTag>() is TestTag;
                }

                return false;
            }

            public TestCasesCache(IProjectContainer project) : base(project)
            {

            }

            protected override TestCaseKey GetKey(TestCaseInfo t) => new TestCaseKey(t.ContainingClass, t.TestMethod);

            /// <summary>
            /// Files without an AST or without a source unit yield an empty array. Otherwise each
            /// declared type is visited, and for test classes only, their qualifying method members
            /// are collected.
            /// </summary>
            protected override TestCaseInfo[] GetNodes(IFileInfo node)
            {
                var result = new ValueList<TestCaseInfo>();

                if (node.Ast != null && node.Ast.ContainingSourceUnit != null)
                {
                    // find classnames {*Test,*Test*}
                    var declared = AstHelpers.GetDeclaredTypes(node.Ast);
                    for (int i = 0; i < declared.Length; i++)
                    {
                        if (IsTestClass(declared[i]))
                        {
                            // find public test* methods
                            var members = declared[i].Members;
                            for (int im = 0; im < members.Count; im++)
                            {
                                if (members[im] is MethodDecl m && IsTestMethod(m))
                                {
                                    result.Add(new TestCaseInfo(m));
                                }
                            }
                        }
                    }
                }

                return result.ToArray();
            }

            protected override TestCaseInfo MergeNodes(IReadOnlyList<TestCaseInfo> nodes)
            {
                // Entries that share a key are reduced to the first one supplied; an empty list
                // yields null.
                if (nodes.Count == 0)
                {
                    return null;
                }
                else
                { 
                    // distinct
                    return nodes[0];
                }
            }
        }

        sealed class PhpUnitFramework : IPhpFramework, IEquatable<IPhpFramework>, ITestCaseProviderFramework
        {
            readonly TestCasesCache _testcases;

            public string Name => "PHPUnit";
            public string Vendor => "Sebastian Bergmann";
            public string Url => @"https://phpunit.de/";
            public string Description => "programmer-oriented testing framework for PHP";
            public object IconImage => null;
            public string[] PhpFileExtensions => null;
            /// <summary>
            /// The framework reports no requirements and cannot create projects;
            /// CreateNewProjectAsync throws NotSupportedException, so callers should check
            /// CanCreateNewProject first.
            /// </summary>
            IPhpFrameworkRequirement[] IPhpFramework.Requirements => EmptyArray<IPhpFrameworkRequirement>.Instance;
            public IEnumerable<IPropertyKey> UsedProjectProperties => null;
            public bool CanCreateNewProject => false;
            public Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken) => throw new NotSupportedException();
            /// <summary>
            /// Any two PhpUnitFramework instances are equal regardless of which cache they wrap.
            /// </summary>
            public bool Equals(IPhpFramework other) => other is PhpUnitFramework;
            public void HookProject(IPhpFrameworkProjectSession session) { }

            /// <summary>
            /// Entries are read straight from the shared cache each time the sequence is
            /// enumerated.
            /// </summary>
            public IEnumerable<ITestCaseReference> TestCases => _testcases.EnumerateNodes();

            /// <summary>
            /// Mirrors the Version value of the wrapped cache.
            /// </summary>
            public int Version => _testcases.Version;

            public PhpUnitFramework(TestCasesCache testcases)
            {
                _testcases = testcases ?? throw new ArgumentNullException(nameof(testcases));
            }
        }

        sealed class PhpUnitFrameworks : IProjectFrameworks, IDisposable
        {
            readonly IProject _project;
            readonly TestCasesCache _testcases;

            public PhpUnitFrameworks(IProject project)
            {
                _project = project ?? throw new ArgumentNullException(nameof(project));

                // The cache is built only for projects that are also project containers; otherwise
                // _testcases stays null.
                if (project is IProjectContainer container)
                {
                    _testcases = new TestCasesCache(container);
                }
            }

            /// <summary>
            /// A new PhpUnitFramework is created on every read, and all of them share this object's
            /// single cache.
            /// </summary>
            public IEnumerable<IPhpFramework> Frameworks => new[] { new PhpUnitFramework(_testcases) };

            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

            void FireFrameworksChanged()
            {
                FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(_project));
            }

            /// <summary>
            /// This object owns the cache, so disposing it releases the cache that every
            /// PhpUnitFramework it returned still references.
            /// </summary>
            public void Dispose()
            {
                _testcases?.Dispose();
            }
        }

        /// <summary>
        /// Every project gets its own PhpUnitFrameworks and therefore its own test case cache; the
        /// returned object is IDisposable and owns that cache.
        /// </summary>
        IProjectFrameworks IPhpFrameworkResolver.ResolveFrameworks(IProject project)
        {
            return new PhpUnitFrameworks(project);
        }
    }
}
