/*
 * Adds analysis and completion rules for a few built-in symbols to any project that is an
 * IProjectContainer. The framework has empty metadata and cannot create projects. During
 * control-flow analysis it infers the result type of array_map from the callback's lambda return
 * type. It types Doctrine EntityManager::getRepository calls as the entity's repository class, and
 * it gives the closure passed to Closure::bind a $this type. For completion it offers array-shape
 * string keys, doc-typed values and, for compact(), local variable names, and it resolves
 * compact() string arguments to variables.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    /// <summary>
    /// Designed to provide CFG analysis support for some well known (functions) symbols that has special behaviors
    /// </summary>
    internal sealed partial class WellKnownSymbolsFrameworkResolver : IPhpFrameworkResolver
    {
        /// <summary>
        /// Projects that are not containers get null, meaning no framework.
        /// </summary>
        public IProjectFrameworks ResolveFrameworks(IProject project)
        {
            return project is IProjectContainer container 
                ? new WellKnownSymbolsFramework(container) 
                : null;
        }

        private sealed partial class WellKnownSymbolsFramework : IProjectFrameworks, IPhpFramework, IEquatable<IPhpFramework>, ICfgAnalysisExtension, IExpectedArgumentsProvider, IWellKnownSemanticProvider
        {
            /// <summary>
            /// The calling class that getRepository calls are matched against: EntityManager in
            /// namespace Doctrine\ORM.
            /// </summary>
            private static readonly QualifiedName s_ORM_EntityManager = new QualifiedName(new Name("EntityManager"), new Name[] { new Name("Doctrine"), new Name("ORM") }, true);

            private static readonly Name s_getRepository = new Name("getRepository");

            private readonly IProjectContainer _project;

            public WellKnownSymbolsFramework(IProjectContainer project)
            {
                _project = project ?? throw new ArgumentNullException(nameof(project));
            }

            #region IPhpFramework

            /// <summary>
            /// The framework presents no name, link, icon, file extensions, requirements or project
            /// properties.
            /// </summary>
            public string Name => "";

            public string Vendor => "RENVILIA";

            public string Url => null;

            public string Description => null;

            public object IconImage => null;

            public string[] PhpFileExtensions => Renvilia.PHP.Syntax.EmptyArray<string>.Instance;

            public IPhpFrameworkRequirement[] Requirements => Renvilia.PHP.Syntax.EmptyArray<IPhpFrameworkRequirement>.Instance;

            public IEnumerable<IPropertyKey> UsedProjectProperties => Renvilia.PHP.Syntax.EmptyArray<IPropertyKey>.Instance;

            public bool CanCreateNewProject => false;

            /// <summary>
            /// Nothing is hooked. Project creation below throws, in line with CanCreateNewProject
            /// being false.
            /// </summary>
            public void HookProject(IPhpFrameworkProjectSession session)
            {
            }

            public System.Threading.Tasks.Task CreateNewProjectAsync(INewPhpProjectHost host, System.Threading.CancellationToken cancellationToken)
            {
                throw new NotSupportedException();
            }

            #endregion

            #region IEquatable<IPhpFramework>

            /// <summary>
            /// Any two instances compare equal, whichever project they were built for.
            /// </summary>
            bool IEquatable<IPhpFramework>.Equals(IPhpFramework other)
            {
                return other is WellKnownSymbolsFramework;
            }

            #endregion

            #region IProjectFrameworks

            /// <summary>
            /// The framework list holds only this instance, in a new array on each call.
            /// </summary>
            public IEnumerable<IPhpFramework> Frameworks => new[] { this };

            #endregion

            #region ICfgAnalysisExtension

            /// <summary>
            /// The type of <c>array_map($callback, $array, ...)</c>: an array of what the callback returns;
            /// void when the callback's return type is not known.
            /// </summary>
            static TypeRefMask _array_map_result(TypeRefContext ctx, CallSignature signature)
            {
                var args = signature.Parameters;
                // Both the callback and at least one array argument are required. Otherwise the
                // default mask means nothing was inferred.
                if (args.Length < 2 || args[0].Expression == null)
                {
                    return default;
                }

                TypeRefMask elements = default;
                // Unions the return types of every lambda among the callback's possible types,
                // while non-lambda types add nothing. For example, with fn($x) => 1 the elements
                // are int, giving an array-of-int mask.
                foreach (var t in ctx.GetTypes((TypeRefMask)args[0].Expression.TypeInfoValue))
                {
                    if (t.IsLambda) elements |= t.LambdaReturnType;
                }

                // With no lambda, or only an unknown return type, the default mask is returned, so
                // the caller does not apply the rule.
                return elements.IsVoidOrAnyType ? default : ctx.GetArrayTypeMask(elements);
            }

            /// <summary>
            /// Sets tmask and returns true only when a rule applies; otherwise tmask is left
            /// unchanged. A call with no calling class is a global function, and only a
            /// simple-named array_map matches. A method call matches only getRepository on
            /// EntityManager with exactly one argument.
            /// </summary>
            bool ICfgAnalysisExtension.TryAnalyseFunction(LocalsState state, ClassRefGraph graph, IRoutine routine, ClassRefNode callingClass, QualifiedName fqn, CallSignature callsignature, ref TypeRefMask tmask)
            {
                if (callingClass == null)
                {
                    if (fqn.IsSimpleName &&
                        fqn.Name == NameUtils.SpecialNames.array_map.Name)
                    {
                        var typemask = _array_map_result(state.TypeRefContext, callsignature);
                        if (!typemask.IsVoidOrAnyType)
                        {
                            tmask = typemask;
                            return true;
                        }
                    }
                }
                else if (fqn.Name.Equals(s_getRepository) &&
                    callingClass.QualifiedName.Equals(s_ORM_EntityManager) &&
                    callsignature.Parameters.Length == 1)
                {
                    QualifiedName className = default(QualifiedName);
                    // Accepts either a class-constant reference such as Foo::class or a string
                    // literal such as 'App\Entity\Foo'.
                    if (SyntaxFacts.GetParamExpr(callsignature.Parameters, 0).IsClassConstUse(out var tref) &&
                        tref is INamedTypeRef ntref)
                    {
                        className = ntref.ClassName;
                    }
                    else if (SyntaxFacts.GetParamExpr(callsignature.Parameters, 0) is StringLiteral literal)
                    {
                        className = QualifiedName.Parse(literal.Value, true);
                    }

                    // Any other argument, such as a variable, leaves the name empty, and the
                    // method falls through to false.
                    if (!className.Name.IsEmpty())
                    {
                        var storeClass = _project.GetClass(className);
                        // The entity class must exist in the project, and TryGetORMRepositoryClass
                        // must find its repository class, whose type becomes the call's type.
                        if (storeClass is INodeWithElement nodeWithElement &&
                            nodeWithElement.Element.TryGetORMRepositoryClass(out var repocls))
                        {
                            tmask = state.TypeRefContext.GetTypeMask(repocls, routine);
                            return true;
                        }
                    }
                }

                //
                return false;
            }

            bool ICfgAnalysisExtension.TryGetArrayItemType(TypeRefContext ctx, ClassRefGraph graph, ITypeContext types, ClassRefNode type, Expression index, ref TypeRefMask tmask)
            {
                // No array item rules are provided.
                return false;
            }

            bool ICfgAnalysisExtension.TryGetExpectedLambdaType(TypeRefContext ctx, Renvilia.PHP.ControlFlow.TypeRef.IFunctionCallContext fncCall, int pindex, ref TypeRefMask tmask)
            {
                var func = fncCall.Function;
                // An alias is replaced by its original function, so the Closure::bind check sees
                // the real member.
                if (func is IAliasedNode alias)
                {
                    func = (ITableFunction)alias.Original;
                }

                // Only the closure argument in position 0 is handled, and only when a second
                // argument exists.
                if (pindex == 0 && fncCall.Parameters.Length >= 2)
                {
                    if (func is ITableTypeMember typeMember)
                    {
                        if (typeMember.MemberName.Equals("bind") &&
                            typeMember.MemberOf.Equals(NameUtils.SpecialNames.Closure))
                        {
                            // Closure::bind($closure, $newThis, $newScope = "static")

                            if (SyntaxFacts.GetParamExpr(fncCall.Parameters, 1, "newThis") is Expression newThis && !newThis.IsNullConstant())
                            {
                                // Builds a lambda type with any return type and $this set to the
                                // type of newThis. For example, with Closure::bind(function ()
                                // {...}, $user) the closure's $this is typed like $user.
                                tmask = ctx.GetTypeMask(LambdaTypeRef.Create(ctx, TypeRefMask.AnyType, (TypeRefMask)newThis.TypeInfoValue, null));
                                return true;
                            }
                        }
                    }
                }

                return false;
            }

            #endregion

            #region IExpectedArgumentsProvider

            IReadOnlyList<IExpression> IExpectedArgumentsProvider.GetExpectedArguments(IRoutine currentRoutine, ITableFunction function, ExpectedArgumentPlace arg, IExpression firstArgument, Renvilia.PHP.Nodes.TypeRef.ICallSiteContext binding)
            {
                // Results from every branch below are appended to one list.
                var result = default(ValueList<IExpression>);

                // For an array key, each array form of the parameter's expected type that has
                // known items contributes its non-empty string keys. For example, array{host:
                // string, port: int} offers "host" and "port".
                if (arg.At == ExpectedArgumentPlace.ArgumentPlace.Key)
                {
                    var ctx = new TypeRefContext();
                    var paramtypes = function.GetExpectedParamType(ctx, arg.ArgumentIndex, binding);
                    if (ctx.IsArray(paramtypes))
                    {
                        foreach (var p in ctx.GetPrimitiveTypes(paramtypes))
                        {
                            if (!p.IsArray)
                            {
                                continue;
                            }

                            if (p is IStructuredTypeRef sarr && sarr.ArrayItems != null)
                            {
                                var arrItems = sarr.ArrayItems.AsSpan();
                                for (int i = 0; i < arrItems.Length; i++)
                                {
                                    var item = arrItems[i];
                                    if (!string.IsNullOrEmpty(item.Key.StringKey))
                                    {
                                        result.Add(SpecializedArgumentsCompletion.AsExpr(item.Key.StringKey, null, null, null));
                                    }
                                }
                            }
                        }
                    }
                }
                else if (arg.At == ExpectedArgumentPlace.ArgumentPlace.Value
                    && function.TryGetNodeContract(out IHasParamsWithType contractWithDocParams))
                {
                    var typeNameAndContext = contractWithDocParams.GetParamDocType(binding, arg.ArgumentIndex);
                    if (typeNameAndContext.HasValue)
                    {
                        SpecializedArgumentsCompletion.GetExpectedArguments(
                                    ref result,
                                    typeNameAndContext.TypeName.AsSpan(),
                                    currentRoutine.GetFileInfo()?.Project.Tables,
                                    typeNameAndContext.Naming,
                                    currentRoutine.TypeCtx,
                                    typeNameAndContext.Binding ?? typeNameAndContext.TypesContext as Renvilia.PHP.Nodes.TypeRef.ICallSiteContext);
                    }
                }

                // non typesafe special rules
                if (function.QualifiedName.Equals(NameUtils.SpecialNames.compact))
                {
                    if (arg.At == ExpectedArgumentPlace.ArgumentPlace.Key || arg.At == ExpectedArgumentPlace.ArgumentPlace.Value)
                    {
                        // compile all variable names existing in scope before compact() consumption
                        // produce completions to various parameter positions

                        using (HashSetPool<VariableNameRef>.Scoped(out var variables))
                        {
                            NodeCompletion.CollectLocalVariableNames(currentRoutine, currentRoutine.GetFileInfo()?.Project.Tables, variables);

                            foreach (var item in variables)
                            {
                                // Each name carries its source span within the routine's syntax
                                // tree.
                                result.Add(SpecializedArgumentsCompletion.AsExpr(item.Name.Value, NodeSpanFactory.CreateSpanRef(currentRoutine.SourceUnit.Ast, item.Span), null, null));
                            }
                        }
                    }
                }
                return result.ToArray();
            }

            void IExpectedArgumentsProvider.CollectBasePaths(IFileInfo currentFile, ISet<string> result, string basePathType)
            {
            }

            #endregion

            #region IWellKnownSemanticProvider

            /// <summary>
            /// A string argument of compact() names a local variable of the routine containing the call.
            /// </summary>
            bool IWellKnownSemanticProvider.TryResolveSymbol(StringLiteral literal, out NodeKind kind, out ILangElement memberOf)
            {
                // The literal must be a direct argument of a direct compact() call and must be a
                // valid identifier. For example, compact('user') inside function f resolves to a
                // variable of f. Outside any function, the owner is the global code.
                if (literal.ContainingElement is ActualParam arg && arg.ContainingElement is DirectFcnCall call &&
                    call.SimpleName.Equals(NameUtils.SpecialNames.compact.Name) &&
                    SyntaxFacts.IsValidIdentifier(literal.Value.AsSpan(), false))
                {
                    kind = NodeKind.Variable;
                    memberOf = (ILangElement)call.LookupContainingElement<IFunctionDeclaration>() ?? call.LookupContainingElement<GlobalCode>();
                    return true;
                }

                kind = NodeKind.Undefined;
                memberOf = null;
                return false;
            }

            public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

            private void FireFrameworksChanged()
            {
                // Event arguments carry the project this framework was created for.
                FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(_project));
            }
            #endregion
        }
    }
}
