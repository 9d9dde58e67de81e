/*
 * Discovers PHPUnit test cases, and Pest-style ones when a subclass enables it, for the suites in
 * one PHPUnit XML configuration. EnumerateTests reads the suites and collects candidate .php files
 * from each suite's file list and from its directories, filtered by prefix and suffix. It then
 * parses each file and gathers the type declarations at top level and inside namespaces. From each
 * class judged a test class it takes the test methods. When a file yields no class-based tests and
 * DiscoverPestTests is true, the file is scanned for it/test/describe calls instead. Parsing,
 * class resolution and method enumeration are virtual hooks, and a failure in one file is
 * swallowed so discovery continues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;

namespace Renvilia.PHP.TestAdapter.PHPUnit
{
    public class TestCaseDiscoverer
	{
		public string PhpUnitXmlPath { get; }

		/// <summary>
		/// Whether the PHPUnit XML file ends with <code>.dist</code>. This is special because if we're looking
		/// at a <code>.dist</code> suite, and it points to something that doesn't exist, we should pretend that no
		/// suite exists at all.
		/// </summary>
		private bool IsDist => PhpUnitXmlPath.EndsWith(".dist");

		/// <summary>
		/// Only consulted for a file that produced no class-based test cases.
		/// </summary>
		protected virtual bool DiscoverPestTests => false;

		public TestCaseDiscoverer(string phpunitXmlPath)
		{
			// The path is only null-checked here; it is first read in EnumerateTests.
			PhpUnitXmlPath = phpunitXmlPath ?? throw new ArgumentNullException("phpunitXmlPath");
		}

		protected virtual GlobalCode ParseSourceFile(string fname) => Parse(fname);

		/// <summary>
		/// With the default null, inheritance walks stop at the declared type: EnumerateMethods
		/// yields only the class's own methods and ResolveClassInheritance sees only names written
		/// in extends/implements.
		/// </summary>
		protected virtual TypeDecl ResolveClass(QualifiedName qname) => null;

		/// <summary>
		/// Yields the methods of the type first, then of each resolved base class in turn; a class
		/// name seen twice ends the walk, so a cyclic extends chain terminates.
		/// </summary>
		protected virtual IEnumerable<MethodDecl> EnumerateMethods(TypeDecl tdecl)
		{
			// Iterate through a type and its inheritance tree to find methods. We avoid cycles by keeping track of visited symbols.

			var visited = DocComments.ObjectPool.HashSetPool<QualifiedName>.Allocate();
			while(tdecl != null)
			{
				if(!visited.Add(tdecl.QualifiedName))
				{
					break;
				}

				foreach(var member in tdecl.Members)
				{
					if(member is MethodDecl m)
					{
						yield return m;
					}
				}
				// The chain also ends when ResolveClass cannot find the base class.
				tdecl = tdecl.BaseClass != null ? ResolveClass(tdecl.BaseClass.ClassName) : null;
			}
			DocComments.ObjectPool.HashSetPool<QualifiedName>.Free(visited);
		}

		public IEnumerable<PhpUnitTestCase> EnumerateTests()
		{
			var testSuites = PhpUnitParser.GetTestSuites(PhpUnitXmlPath, out var blacklistPath);
			var filesToDiscover = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

			// For a non-.dist configuration a missing path does not stop discovery.
			if (IsDist && blacklistPath != null && !File.Exists(blacklistPath))
			{
				return System.Linq.Enumerable.Empty<PhpUnitTestCase>();
			}

			var visitedDirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			// Used as a work stack that each suite directory fully drains before the next one
			// starts.
			var dirsToVisit = new ConcurrentBag<string>();
			foreach (var testSuite in testSuites)
			{
				filesToDiscover.UnionWith(testSuite.Files);
				foreach (var directory in testSuite.Directories)
				{
					dirsToVisit.Add(directory.FullPath);

					while (dirsToVisit.TryTake(out var dir))
					{
						if (visitedDirs.Add(dir))
						{
							if (Directory.Exists(dir))
							{
								// AllDirectories already recurses and subdirectories are queued
								// too, so nested files are seen more than once; the
								// case-insensitive set keeps one entry for each.
								foreach (var file in Directory.EnumerateFiles(dir, "*.php", SearchOption.AllDirectories))
								{
									// The prefix is tested on the file name only, the suffix on
									// the whole path; with suffix "Test.php", "tests/FooTest.php"
									// is kept and "tests/Foo.php" is not.
									var prefixMatches = string.IsNullOrEmpty(directory.Prefix) || Path.GetFileName(file).StartsWith(directory.Prefix, StringComparison.InvariantCultureIgnoreCase);
									if (prefixMatches && file.EndsWith(directory.Suffix, StringComparison.InvariantCultureIgnoreCase))
									{
										filesToDiscover.Add(file);
									}
								}

								foreach (var directoryToVisit in Directory.EnumerateDirectories(dir))
								{
									dirsToVisit.Add(directoryToVisit);
								}
							}
						}
					}
					// Clearing per suite directory lets overlapping directories from different
					// suites both be walked; duplicates collapse in filesToDiscover.
					visitedDirs.Clear();
				}
			}

			var tests = new List<PhpUnitTestCase>();
			foreach (var file in filesToDiscover)
			{
				// Explicit suite files are not pre-filtered, so non-.php entries are dropped here.
				if(IsPhpFile(file))
				{
					try
					{
						CreatePhpUnitTestCases(tests, file, testSuites);
					}
					catch
					{
						// Keep going
					}
				}
			}

			return tests;
		}

		/// <summary>
		/// Reads the whole file, lexes it with the PHP 8.3 feature set and the doc-block factory,
		/// and returns the root GlobalCode; any exception, or a root of another type, gives null.
		/// </summary>
		static GlobalCode Parse(string fname)
		{
			var encoding = System.Text.Encoding.UTF8;
			var features = LanguageFeatures.Php83Set;
			try
			{
				var source = File.ReadAllText(fname);
				var sourceUnit = new CodeSourceUnit(source, fname, encoding, Lexer.LexicalStates.INITIAL, features);

				using (var lexer = new Lexer(source.AsMemory(), encoding, null, features, DocComments.DocBlockFactory.Instance))
				{
					var parser = new Parser();
					return parser.Parse(lexer, new BasicNodesFactory(sourceUnit), features) as GlobalCode;
				}
			}
			catch
			{
				return null;
			}
		}

		void CreatePhpUnitTestCases(List<PhpUnitTestCase> result, string sourcepath, IReadOnlyList<PhpUnitTestSuite> testSuites)
		{
			if (sourcepath == null)
			{
				throw new ArgumentNullException("sourcepath");
			}

			try
			{
				var ast = ParseSourceFile(sourcepath);
				if (ast != null)
				{
					// A single suite is used as is; otherwise only the suites that FindTestSuites
					// matches to this path are attached to the tests.
					var tmps = testSuites.Count == 1 ? testSuites : PhpUnitParser.FindTestSuites(sourcepath, testSuites).ToList();
					// Compared after class scanning to decide whether the Pest fallback runs.
					var originalCount = result.Count;

					// ugly, but really faster, to list 
					var typesList = DocComments.ObjectPool.ListPool<NamedTypeDecl>.Allocate();

					try
					{
						SelectTypesToList(typesList, ast.Statements);
						for (int i = 0; i < typesList.Count; i++)
						{
							result.AddRange(GetTestCases(typesList[i], tmps));
						}
					}
					finally
					{
						// The pooled list is returned even when GetTestCases throws.
						DocComments.ObjectPool.ListPool<NamedTypeDecl>.Free(typesList);
					}

					if (originalCount == result.Count && DiscoverPestTests)
					{
						SelectPestTestsToList(result, sourcepath, ast, tmps);
					}
				}
			}
			catch
			{
				// Silently drop errors
			}
		}

		/// <summary>
		/// Collects named types at top level and one level into namespace bodies (recursively);
		/// types declared inside other statements are not collected.
		/// </summary>
		private static void SelectTypesToList(List<NamedTypeDecl> list, Statement[] stmts)
		{
			foreach (var stmt in stmts)
			{
				if (stmt is NamedTypeDecl tdecl)
				{
					list.Add(tdecl);
				}
				else if (stmt is NamespaceDecl nsdecl)
				{
					SelectTypesToList(list, nsdecl.Body.Statements);
				}
			}
		}

		void SelectPestTestsToList(List<PhpUnitTestCase> list, string sourcepath, ILangElement scope, IReadOnlyCollection<PhpUnitTestSuite> testSuites, string prefix = null)
		{
			foreach (var funcCall in scope.ElementsInScope<DirectFcnCall>())
			{
				var callSignature = funcCall.CallSignature;

				// Method and static calls such as $x->it() are skipped.
				if (funcCall.IsMemberOf != null)
				{
					continue;
				}

				var calledName = funcCall.FullName;
				var calledQName = calledName.OriginalName;

				// Namespaced names, calls without a parameter list and first-class callable syntax
				// like it(...) are skipped.
				if (!calledQName.IsSimpleName || callSignature.Parameters == null || callSignature.IsCallableConvert)
				{
					continue;
				}

				var simpleName = funcCall.SimpleName;

				if (simpleName.Equals("it") || simpleName.Equals("test"))
				{
					if (!(callSignature.Parameters.GetParamExpr(0, "description") is StringLiteral testNameArg))
					{
						continue;
					}

					// Makes it('adds') read "it adds" while test('adds') stays "adds".
					var namePrefix = simpleName.Equals("it") ? "it " : "";

					// Container name is the source path relative to the XML's directory, extension
					// trimmed, slashes turned to backslashes: config /p/phpunit.xml and file
					// /p/tests/Unit/FooTest.php give tests\Unit\FooTest; files outside that
					// directory get the default name.
					var qname = PathUtils.IsSubPath(Path.GetDirectoryName(PhpUnitXmlPath).AsSpan(), sourcepath.AsSpan(), out var relativePath, StringComparison.InvariantCultureIgnoreCase)
						? QualifiedName.Parse(PathUtils.TrimExtension(relativePath).ToString().Replace('/', '\\'), true)
						: default;

					if (callSignature.GetParamExpr(1, "closure") is LambdaFunctionExpr testFunc)
					{
						list.Add(new PhpUnitTestCase(prefix + namePrefix + testNameArg.Value, funcCall, testSuites, testFunc)
						{
							FakeContainerQN = qname,
						});
					}
					else if (callSignature.GetParamExpr(1) is null && funcCall.ContainingElement is DirectFcnCall)
					{
						// Without a closure, a call is accepted only when it sits directly inside
						// another function call, and the test case then has no function.
						list.Add(new PhpUnitTestCase(prefix + namePrefix + testNameArg.Value, funcCall, testSuites, null)
						{
							FakeContainerQN = qname,
						});
					}
				}
				else if (simpleName.Equals("describe") && callSignature.Parameters.Length >= 2)
				{
					// A describe block recurses into its block body, or its arrow-function
					// expression, with an extended prefix: describe('math', ...) containing
					// it('adds') yields "`math` → it adds".
					if (callSignature.GetParamExpr(0, "description") is StringLiteral describeArg && callSignature.GetParamExpr(1, "tests") is LambdaFunctionExpr testsFunc)
					{
						ILangElement testsBody = testsFunc.Body;
						SelectPestTestsToList(list, sourcepath, testsBody ?? testsFunc.Expression, testSuites, $"{prefix}`{describeArg.Value}` → ");
					}
				}
			}
		}
		
		/// <summary>
		/// Detects whether given qname denotes a well-known PHPUnit TestCase class implementation (for popular versions).
		/// </summary>
		static bool IsWellKnownPhpUnitTestClass(QualifiedName qname)
		{
			// The attribute name is handled separately by IsTestAttribute.
			return
				qname == s_PhpUnitTestCaseClassName ||
				qname == s_PhpUnitTestInterfaceName ||
				qname == s_PhpUnitTestInterfaceName60;
		}

		/// <summary>
		/// The returned names include the type itself, followed by every base class and interface
		/// reachable through ResolveClass.
		/// </summary>
		IEnumerable<QualifiedName> ResolveClassInheritance(TypeDecl type)
		{
			// collects base class and interface symbols of given type,
			// accessible via resolver, might return nothing or incomplete information if filer/source is not defined

			var visited = DocComments.ObjectPool.HashSetPool<QualifiedName>.Allocate();
			Visit(type.QualifiedName, type);
			return DocComments.ObjectPool.ObjectPoolsExtensions.GetArrayAndFree(visited);

			void Visit(QualifiedName qname, TypeDecl tdecl = null)
			{
				if (!visited.Add(qname))
				{
					return; // cycle
				}

				if (tdecl == null)
				{
					if ((tdecl = ResolveClass(qname)) == null)
					{
						// Unresolved names stay in the result, which is how a framework base class
						// still gets matched by IsTestClass.
						return; // well-known PHPUnit TestCase or unresolved type
					}
				}

				if (tdecl.BaseClass != null)
				{
					Visit(tdecl.BaseClass.ClassName);
				}

				if (tdecl.ImplementsList.Length > 0)
				{
					foreach (var x in tdecl.ImplementsList)
					{
						Visit(x.ClassName);
					}
				}
			}
		}

		/// <summary>
		/// Example: non-abstract "UserTest extends TestCase" passes at the base-name check without
		/// any resolution.
		/// </summary>
		bool IsTestClass(TypeDecl type)
		{
			// create test cases for _UnitTest classes

			if ((type.MemberAttributes & PhpMemberAttributes.Abstract) != 0)
			{
				return false;
			}

			// Ordinal ignore-case, so "UserTEST" also qualifies but "TestUser" does not.
			if (!type.Name.Name.Value.EndsWith("test", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// it should be derived from PHPUnit_Framework_TestCase

			if (type.BaseClass != null)
			{
				var baseclass = type.BaseClass.ClassName;

				// Any base class whose simple name contains "test" anywhere is accepted.
				if (baseclass.Name.Value.IndexOf("test", StringComparison.OrdinalIgnoreCase) != -1)
				{
					return true; // declared inside project
				}

				if (IsWellKnownPhpUnitTestClass(baseclass))
				{
					return true; // framework
				}
			}

			// the class might be derived from our custom TestCase, find out

			return ResolveClassInheritance(type)
				.Any(qname => IsWellKnownPhpUnitTestClass(qname));
		}

		/// <summary>
		/// Lazy: nothing is checked until the result is enumerated, which CreatePhpUnitTestCases
		/// does at once via AddRange.
		/// </summary>
		IEnumerable<PhpUnitTestCase> GetTestCases(TypeDecl type, IReadOnlyCollection<PhpUnitTestSuite> testSuites)
		{
			if (IsTestClass(type))
			{
				foreach (var method in EnumerateMethods(type))
				{
					if (IsTestMethod(method))
					{
						yield return new PhpUnitTestCase(type, method, testSuites);
					}
				}
			}
		}

		public static bool IsTestMethod(MethodDecl method)
		{
			// test methods are public non-abstract test*
			// or have @test PHPDoc tag
			return (method.Modifiers & (PhpMemberAttributes.Private | PhpMemberAttributes.Protected)) == 0
				&& (method.Modifiers & PhpMemberAttributes.Abstract) == 0
				&& ((method.Name.Name.Value.StartsWith("test", StringComparison.OrdinalIgnoreCase))
					|| HasTestAnnotation(method.PHPDoc)
					|| IsTestAttribute(method.GetAttributes()));
		}

		/// <summary>A reference to PHPUnit_Framework_TestCase class.</summary>
		static readonly QualifiedName s_PhpUnitTestCaseClassName =
			QualifiedName.Parse("PHPUnit\\Framework\\TestCase", true);

		/// <summary>A reference to PHPUnit_Framework_Test interface.</summary>
		static readonly QualifiedName s_PhpUnitTestInterfaceName =
			QualifiedName.Parse("PHPUnit_Framework_Test", true);

		/// <summary>A reference to PHPUnit\Framework\Test interface.</summary>
		static readonly QualifiedName s_PhpUnitTestInterfaceName60 =
			QualifiedName.Parse("PHPUnit\\Framework\\Test", true);

		/// <summary>A reference to PHPUnit\Framework\Attributes\Test attribute.</summary>
		static readonly QualifiedName s_PhpUnitTestAttributeName =
			QualifiedName.Parse("PHPUnit\\Framework\\Attributes\\Test", true);

		/// <summary>
		/// Detects whether given method has @test annotation in its PHPDoc.
		/// </summary>
		static bool HasTestAnnotation(IDocBlock phpdoc)
		{
			if (phpdoc != null)
			{
				foreach (var portion in phpdoc)
				{
					if (portion is DocComments.Tags.TestTag)
					{
						return true;
					}
					else if (portion is DocComments.Tags.UnknownTag ut && string.Equals(ut.Name, "scenario", StringComparison.Ordinal))
					{
						// The "scenario" name match is case-sensitive.
						return true;
					}
				}
			}

			return false;
		}

		static bool IsTestAttribute(IReadOnlyList<IAttributeGroup> attrs)
		{
			for (int i = 0; i < attrs.Count; i++)
			{
				foreach (var a in attrs[i].Attributes)
				{
					if (IsTestAttribute(a))
					{
						return true;
					}
				}
			}

			return false;
		}

		static bool IsTestAttribute(IAttributeElement attribute)
		{
			// Only an attribute whose class reference is a named type equal to
			// PHPUnit\Framework\Attributes\Test matches.
			return attribute != null && attribute.ClassRef is INamedTypeRef classref && classref.ClassName == s_PhpUnitTestAttributeName;
		}

		static bool IsPhpFile(string filename)
		{
			// Case-insensitive, so "Foo.PHP" counts; null is rejected.
			return filename != null && filename.EndsWith(".php", StringComparison.OrdinalIgnoreCase);
		}
	}
}
