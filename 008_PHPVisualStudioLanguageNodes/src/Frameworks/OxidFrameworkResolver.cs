/*
 * Adds OXID eShop awareness to type analysis. The framework is enabled for a project when the
 * function oxNew is declared. It then infers the class type produced by oxNew('Name') and by
 * Registry get('Name') calls. ResolveFrameworks wraps a factory in a PhpFrameworkEnabler, which
 * checks for oxNew and creates the OxidFramework instance; the analysis engine then calls that
 * instance's ICfgAnalysisExtension members.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    internal sealed class OxidFrameworkResolver : IPhpFrameworkResolver
    {
        sealed class OxidFramework : BasePhpFramework, ICfgAnalysisExtension
        {
            /// <summary>
            /// Returns true and sets tmask to the named class's type only when the first argument
            /// folds to a constant string. Every other call returns false and leaves tmask
            /// untouched. For example, oxNew('oxarticle') gives the type of class oxarticle, while
            /// oxNew($name) with an unknown value falls through to the registry check and then to
            /// false.
            /// </summary>
            bool ICfgAnalysisExtension.TryAnalyseFunction(LocalsState state, ClassRefGraph graph, IRoutine routine, ClassRefNode callingClass, QualifiedName fqn, CallSignature callsignature, ref TypeRefMask tmask)
            {
                if (fqn.IsSimpleName)
                {
                    var name = fqn.Name;

                    // Only the last name segment is compared with oxNew, and only for unqualified
                    // calls. A call without arguments is not analysed.
                    if (name.Equals(s_oxNewFQN.Name) && callsignature.Parameters.Length >= 1)
                    {
                        // Analyse TypeRefMask for: oxNew('SomeTypeName')

                        Expression arg0 = callsignature.Parameters[0].Expression;
                        if (ExpressionValue.TryGetValue(arg0, out var value))
                        {
                            if (value is string className)
                            {
                                tmask = state.TypeRefContext.GetTypeMask(QualifiedName.Parse(className, true), routine);
                                return true;
                            }
                        }
                    }
                }

                // A get call is recognised only when its class is exactly the legacy oxRegistry or
                // the namespaced Registry, compared by full qualified name.
                if (callingClass != null)
                {
                    var name = fqn.Name;
                    if (name.Equals(Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.get))
                    {
                        if (callingClass.QualifiedName.Equals(s_oxRegistryFQN) || callingClass.QualifiedName.Equals(s_RegistryFQN))
                        {
                            if (callsignature.Parameters.Length >= 1)
                            {
                                // Analyse TypeRefMask for: oxRegistry::get('SomeTypeName')

                                Expression arg0 = callsignature.Parameters[0].Expression;
                                if (ExpressionValue.TryGetValue(arg0, out var value))
                                {
                                    if (value is string className)
                                    {
                                        tmask = state.TypeRefContext.GetTypeMask(QualifiedName.Parse(className, true), routine);
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }

                return false;
            }
            bool ICfgAnalysisExtension.TryGetArrayItemType(TypeRefContext ctx, ClassRefGraph graph, ITypeContext types, ClassRefNode type, Expression index, ref TypeRefMask tmask)
            {
                // Array item and lambda types are not inferred for OXID; returning false defers to
                // the default analysis.
                return false;
            }
            bool ICfgAnalysisExtension.TryGetExpectedLambdaType(TypeRefContext ctx, Renvilia.PHP.ControlFlow.TypeRef.IFunctionCallContext call, int pindex, ref TypeRefMask tmask)
            {
                return false;
            }
        }

        static readonly QualifiedName s_oxRegistryFQN = new QualifiedName(new Name("oxRegistry"));
        static readonly QualifiedName s_RegistryFQN = QualifiedName.Parse("OxidEsales\\EshopCommunity\\Core\\Registry", true);
        static readonly QualifiedName s_oxNewFQN = new QualifiedName(new Name("oxNew"));

        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            // No classes are required, so the framework is enabled once the function oxNew is
            // found. The factory ignores the project and builds a fresh OxidFramework each time it
            // runs.
            return new PhpFrameworkEnabler("OXID",
                project,
                (p) => new OxidFramework(),
                null, new[] { s_oxNewFQN });
        }
    }
}
