/*
 * Describes one discovered PHPUnit test: its name, file, one-based line, groups, declaring element
 * and the suites it belongs to. Both public constructors chain to the private one. That
 * constructor fills in the file, line, groups and suites from the element before the public body
 * sets Container, Method and Name. One public constructor takes a method declared in a type. The
 * other takes a described element with an optional closure and leaves Container null.
 */
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.TestAdapter.PHPUnit
{
    public sealed class PhpUnitTestCase
    {
        public string Name { get; }

        public string FileName { get; }

        public int LineNumber { get; }

        public string[] Groups { get; }

        public IFunctionDeclaration Method { get; }

        /// <summary>
        /// Declaration of the type containing the <see cref="Method"/>.
        /// </summary>
        public TypeDecl Container { get; }

        public QualifiedName FakeContainerQN { get; set; }

        public IReadOnlyCollection<PhpUnitTestSuite> TestSuites { get; }

        private PhpUnitTestCase(
            LangElement element,
            IReadOnlyCollection<PhpUnitTestSuite> testSuites)
        {
            // A null suite collection becomes a shared empty array, so TestSuites can be
            // enumerated without a null check.
            TestSuites = testSuites ?? EmptyArray<PhpUnitTestSuite>.Instance;

            // test case file
            var sunit = element.ContainingSourceUnit;

            FileName = sunit.FilePath;

            // line (zero-based) -> line (one-based)
            LineNumber = sunit.GetLineFromPosition(element.Span.Start) + 1;

            // GROUPS

            using (HashSetPool<string>.Scoped(out var groups))
            {
                // Gathers groups from attributes, the PHPDoc and the containing type's groups.
                PHPUnitGroups.GetGroups(groups, element);

                // The pooled set goes back to the pool when the using block ends, so Groups must
                // be a copied array, not the set itself. No groups gives the shared empty array.
                Groups = groups.Count != 0 ? groups.ToArray() : EmptyArray<string>.Instance;
            }
        }

        /// <summary>
        ///  Initializes discovered <see cref="Method"/>.
        /// </summary>
        public PhpUnitTestCase(
            TypeDecl container,
            MethodDecl method,
            IReadOnlyCollection<PhpUnitTestSuite> testSuites)
            : this(method, testSuites)
        {
            Container = container ?? throw new ArgumentNullException(nameof(container));
            Method = method ?? throw new ArgumentNullException(nameof(method));

            Name = NormalizeTestName(method.Name.Name.Value);
        }

        public PhpUnitTestCase(
            string description,
            LangElement element,
            IReadOnlyCollection<PhpUnitTestSuite> testSuites,
            LambdaFunctionExpr closure)
            : this(element, testSuites)
        {
            Container = null; // not supported
            // A closure is preferred. Without one, the element is used if it is a function
            // declaration, and otherwise Method is null.
            Method = closure ?? element as IFunctionDeclaration;
            Name = NormalizeTestName(description);
        }

        /// <summary>
        /// Returns the identifier unchanged. Both public constructors pass their names through
        /// here.
        /// </summary>
        static string NormalizeTestName(string identifier)
        {
            return identifier;
        }
    }
}
