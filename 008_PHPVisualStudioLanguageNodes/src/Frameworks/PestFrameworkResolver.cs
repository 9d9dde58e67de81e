/*
 * Adds Pest PHP test awareness to type analysis, so that test closures and the result of actingAs
 * are typed as the project's test case class. ResolveFrameworks wraps a factory in a
 * PhpFrameworkEnabler that requires the Pest test suite class; once the framework is enabled, the
 * analysis engine calls the PestFramework extension. Both inference paths go through
 * SuggestTestCaseTypeMask. It looks the test case class up in the symbol tables and adds the
 * optional Pest mix-in types when they are declared.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    internal sealed class PestFrameworkResolver : IPhpFrameworkResolver
    {
        static QualifiedName s_Pest_TestSuite => Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.Pest_TestSuite;

        static readonly Name s_test = new Name("test");
        static readonly Name s_it = new Name("it");
        static readonly QualifiedName s_Pest_Laravel_actingAs = QualifiedName.Parse("Pest\\Laravel\\actingAs", true);

        sealed class PestFramework : BasePhpFramework, ICfgAnalysisExtension
        {
            /// <summary>
            /// Handles only global calls. An unqualified test() or it() call, or a call to
            /// Pest\Laravel\actingAs, has the suggested test-case type merged into its existing
            /// mask rather than replacing it. When no test case class is found, false is returned
            /// and tmask is left as is.
            /// </summary>
            bool ICfgAnalysisExtension.TryAnalyseFunction(LocalsState state, ClassRefGraph graph, IRoutine routine, ClassRefNode callingClass, QualifiedName fqn, CallSignature callsignature, ref TypeRefMask tmask)
            {
                // test('testName', function () {
                //    //$this automagically defined based on Pest\Laravel\actingAs or \Tests\TestCase binding
                // });

                if (callingClass == null)
                {
                    if (fqn.IsSimpleName)
                    {
                        if (IsPestTestFunction(fqn))
                        {
                            if (SuggestTestCaseTypeMask(graph.Tables, state.TypeRefContext, out var typeMask))
                            {
                                tmask = state.TypeRefContext.MergeMixedAware(tmask, typeMask);

                                return true;
                            }
                        }
                    }
                    else if (fqn == s_Pest_Laravel_actingAs)
                    {
                        if (SuggestTestCaseTypeMask(graph.Tables, state.TypeRefContext, out var typeMask))
                        {
                            tmask = state.TypeRefContext.MergeMixedAware(tmask, typeMask);
                            return true;
                        }
                    }
                }

                return false;
            }

            bool ICfgAnalysisExtension.TryGetArrayItemType(TypeRefContext ctx, ClassRefGraph graph, ITypeContext types, ClassRefNode type, Expression index, ref TypeRefMask tmask)
            {
                return false;
            }

            bool ICfgAnalysisExtension.TryGetExpectedLambdaType(TypeRefContext ctx, Renvilia.PHP.ControlFlow.TypeRef.IFunctionCallContext fncCall, int pindex, ref TypeRefMask tmask)
            {
                var function = fncCall.Function;
                // An aliased function is first replaced by its original declaration, so the name
                // check below looks at the original's qualified name.
                if (function is IAliasedNode aliased)
                {
                    function = (ITableFunction)aliased.Original;
                }

                // apply closure to test('', function () {...})
                if (function is ITableWithQualifiedName fqn &&
                    pindex == 1 &&
                    ctx.IsLambda(tmask) &&
                    IsPestTestFunction(fqn.QualifiedName))
                {
                    // This applies only to the second argument (index 1) of test or it, and only
                    // when that argument is already typed as a lambda. The mask is then replaced
                    // by a lambda type built from AnyType and the suggested test-case mask.
                    if (SuggestTestCaseTypeMask(fncCall.Tables, ctx, out var typeMask))
                    {
                        tmask = ctx.GetTypeMask(LambdaTypeRef.Create(ctx, TypeRefMask.AnyType, typeMask));
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Prefers the project's own Tests\TestCase and falls back to Laravel's Illuminate
            /// TestCase. Returns false when neither is declared in the tables.
            /// </summary>
            private static bool SuggestTestCaseClass(ITables tables, out ITableType suggestedTestClass)
            {
                // try "TestCase" helper class from /tests/Pest.php
                suggestedTestClass = tables.GetClass(QualifiedName.Parse("Tests\\TestCase", true)) ??
                    // try Illuminate\Foundation\Testing\TestCase.php, if vendor is included
                    tables.GetClass(QualifiedName.Parse("Illuminate\\Foundation\\Testing\\TestCase", true));

                return suggestedTestClass != null;
            }

            private static bool SuggestTestCaseTypeMask(ITables tables, TypeRefContext ctx, out TypeRefMask tmask)
            {
                if (SuggestTestCaseClass(tables, out var suggestedTestClass))
                {
                    tmask = ctx.GetTypeMask(suggestedTestClass.QualifiedName, TypeContextExtensions.EmptyTypeContext);

                    // The two Pest mix-in types are OR-ed in only when they are declared.
                    tmask |= GetTypeMaskIfClassExists(ctx, tables, "Pest\\Arch\\Concerns\\Architectable");
                    tmask |= GetTypeMaskIfClassExists(ctx, tables, "Pest\\Browser\\Browsable");

                    return true;
                }

                // On failure tmask is default, and every caller in this class then returns false
                // without touching its own mask.
                tmask = default;
                return false;
            }

            /// <summary>
            /// Matches only unqualified names, so a namespaced call such as Foo\test is not treated
            /// as a Pest test.
            /// </summary>
            private static bool IsPestTestFunction(QualifiedName fqn)
            {
                if (fqn.IsSimpleName)
                {
                    if (fqn.Name.Equals(s_it) || fqn.Name.Equals(s_test))
                    {
                        return true;
                    }
                }

                return false;
            }

            private static TypeRefMask GetTypeMaskIfClassExists(TypeRefContext ctx, ITables tables, string qname)
            {
                // A null or empty name yields the default mask instead of being parsed.
                return string.IsNullOrEmpty(qname)
                    ? default
                    : GetTypeMaskIfClassExists(ctx, tables, QualifiedName.Parse(qname, true));
            }

            private static TypeRefMask GetTypeMaskIfClassExists(TypeRefContext ctx, ITables tables, QualifiedName qname)
            {
                // A class absent from the tables yields the default mask rather than a type for an
                // undeclared class.
                return tables.GetClass(qname) != null
                    ? ctx.GetTypeMask(qname, TypeContextExtensions.EmptyTypeContext)
                    : default;
            }
        }

        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            // Only the Pest test suite class is required; no functions or constants are checked.
            return new PhpFrameworkEnabler("Pest PHP",
                project,
                (p) => new PestFramework(),
                new[] { s_Pest_TestSuite });
        }
    }
}
