/*
 * Produces inlay hint values for the parts of a PHP source unit that overlap a requested span:
 * inferred return, parameter, property and variable types, parameter names, by-reference markers
 * and trace types. Resolve walks declared functions, type members and their attributes, property
 * hooks, the global code and lambdas, turns each into a routine and passes it to HandleRoutine,
 * which gets nothing unless the analysis delegate yields a LocalsTable. HandleRoutine adds the
 * hints tied to a routine heading, then visits the expressions and doc blocks in the routine's
 * scope. Call-like expressions reach HandleParameters, directly or through HandleMethodCall, and
 * assignments reach HandleAssignment. Every hint goes into one pooled list passed down the whole
 * call chain and copied to an array at the end, and each step is gated by InlayHintsFeatures
 * flags.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;
using static Renvilia.PHP.Syntax.Name;

namespace Renvilia.PHP.CodeSense.InlayHints
{
    /// <summary>
    /// Contex-sensitive analysis helper that returns inlay hint values for given source code.
    /// </summary>
    public class InlayHintsResolver
    {
        /// <summary>
        /// Produces the flow analysis result for a routine; when this delegate is null or returns
        /// null, TryAnalyseRoutine reports failure and the routine gets no hints.
        /// </summary>
        readonly Func<IProject, IRoutine, LocalsTable> _analysis;
        /// <summary>
        /// Invoked directly, with no null check, once per HandleRoutine call that needs call or
        /// type hints, and again for attributes; the tables it returns resolve functions and build
        /// the ClassRefGraph.
        /// </summary>
        readonly Func<IProject, ITables> _tablesProvider;
        /// <summary>
        /// Only read with a null-conditional call, so a null delegate makes global function lookup
        /// use the valid tables alone.
        /// </summary>
        readonly Func<IProject, ITables> _undefinedTablesProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="InlayHintsResolver"/>.
        /// </summary>
        /// <param name="analysis">Function that returns <see cref="LocalsTable"/> of given source code.</param>
        /// <param name="tablesProvider">Delegate that returns valid <see cref="ITables"/> to resolve function indexes.</param>
        /// <param name="undefinedTablesProvider">Delegate that returns <see cref="ITables"/> to resolve custom user function indexes.</param>
        public InlayHintsResolver(Func<IProject, IRoutine, LocalsTable> analysis, Func<IProject, ITables> tablesProvider, Func<IProject, ITables> undefinedTablesProvider)
        {
            // The delegates are stored as given, without validation; the null handling differs per
            // field as noted on the fields.
            _analysis = analysis;
            _tablesProvider = tablesProvider;
            _undefinedTablesProvider = undefinedTablesProvider;
        }

        /// <summary>
        /// Three-valued result: null when there is no project, no environment or a major version of
        /// 0, which is treated as unknown; otherwise true only for major version 7.
        /// </summary>
        static bool? IsPhp7(IProject project)
        {
            // The null-conditional chain turns a missing project or environment into a null
            // version rather than an exception.
            var current = project?.Environment?.Id.RuntimeVersion;

            if (current != null && current.Major != 0)
            {
                return current.Major == 7;
            }

            return null;
        }

        bool TryAnalyseRoutine(IProject project, IRoutine routine, out LocalsTable locals)
        {
            // Both a missing delegate and a null result end up as a null table, so callers only
            // need the boolean.
            var analysis = _analysis?.Invoke(project, routine);
            locals = analysis;

            return analysis != null;
        }

        /// <summary>
        /// Resolves inlay hints for given <see cref="IFileInfo"/> and overlapping <see cref="Span"/> in the source unit.
        /// </summary>
        /// <param name="cancellation">Cancellation token.</param>
        /// <returns>Array of resolved <see cref="InlayHintValue"/> for given <see cref="IFileInfo"/> and overlapping <see cref="Span"/> with source code.</returns>
        public IReadOnlyCollection<InlayHintValue> Resolve(IFileInfo file, Span span, InlayHintsFeatures features, CancellationToken cancellation = default)
        {
            // Cheap rejections come first: no enablement bit set in the features, no file, an
            // empty or negative span, or a cancellation already requested all give the shared
            // empty array without allocating.
            if ((features & InlayHintsFeatures.EnablementMask) == 0 || file == null || span.Length <= 0 || cancellation.IsCancellationRequested)
            {
                return Syntax.EmptyArray<InlayHintValue>.Instance;
            }

            // The pooled list is handed back when the using block ends, so the result must be
            // copied out with ToArray before returning.
            using (ListPool<InlayHintValue>.Scoped(out var inlays))
            {
                // The routine for top-level code is built up front because it is also passed as
                // the routine context for attributes on types and members.
                var globalCode = RoutineFactory.CreateRoutine(file.Ast);

                foreach (var func in file.Ast.ContainingSourceUnit.GetDeclaredFunctions().AsSpan())
                {
                    // Functions outside the span are skipped before analysis, and only functions
                    // with a containing element are considered.
                    if (func.Span.IntersectsWith(span) && func.ContainingElement != null)
                    {
                        cancellation.ThrowIfCancellationRequested();

                        // The heading span lets HandleRoutine place the inferred return type hint
                        // after the function signature.
                        HandleRoutine(inlays, span, file.Project, RoutineFactory.CreateRoutine(func), func.HeadingSpan, features);
                    }
                }

                foreach (var type in file.Ast.ContainingSourceUnit.GetDeclaredTypes().AsSpan())
                {
                    // Type attributes and members are visited without testing the type span;
                    // HandleAttributes tests each attribute's span on its own.
                    cancellation.ThrowIfCancellationRequested();

                    if (type.ContainingElement != null)
                    {
                        HandleAttributes(inlays, span, file.Project, globalCode, type, features);

                        foreach (var member in type.Members)
                        {
                            HandleAttributes(inlays, span, file.Project, globalCode, member, features);

                            if (member is MethodDecl method)
                            {
                                // Methods without a body, such as abstract or interface methods,
                                // have nothing to analyse and are skipped.
                                if (method.Body != null)
                                {
                                    if (member.Span.IntersectsWith(span))
                                    {
                                        HandleRoutine(inlays, span, file.Project, RoutineFactory.CreateRoutine(method), method.HeadingSpan, features);
                                    }
                                }
                            }
                            else if (member is PropertyDecl prop)
                            {
                                // Hooks are not tested against the span here; HandleRoutine only
                                // emits a property hint when the property's own span overlaps.
                                for (int i = 0; i < prop.PropertyHooks.Count; i++)
                                {
                                    var hook = prop.PropertyHooks[i];

                                    // An invalid heading sends the hook into HandleRoutine's
                                    // property-hook branch instead of the return-type branch.
                                    HandleRoutine(inlays, span, file.Project, RoutineFactory.CreateRoutine(hook), Span.Invalid, features);
                                }
                            }
                        }
                    }
                }

                cancellation.ThrowIfCancellationRequested();

                // Global code has no heading, so it only contributes expression and doc block
                // hints from its scope.
                HandleRoutine(inlays, span, file.Project, globalCode, Span.Invalid, features);

                foreach (var anonymous in file.Ast.ContainingSourceUnit.GetLambdaExpressions().AsSpan())
                {
                    if (anonymous.Span.IntersectsWith(span) && anonymous.ContainingElement != null)
                    {
                        cancellation.ThrowIfCancellationRequested();

                        // Lambdas are handled last, but their heading span still allows return
                        // type and parameter type hints.
                        HandleRoutine(inlays, span, file.Project, RoutineFactory.CreateRoutine(anonymous), anonymous.HeadingSpan, features);
                    }
                }

                return inlays.ToArray();
            }
        }

        /// <summary>
        /// Chooses the hint text for a routine's result: the static class name when the routine
        /// carries a returns-static tag, the never type name when its no-return flags say it may
        /// never return, and otherwise the resolved result type formatted by the type context.
        /// </summary>
        static string ToString(IProject project, IRoutine routine, LocalsTable locals)
        {
            if (!ReturnsStaticTag.Has(routine.Element))
            {
                // A missing flags property counts as a normal return, so the formatted result type
                // is used.
                if (!NoReturnsFlagsProperty.TryGet(routine.Element, out var neverReturns) || !neverReturns.NoReturnFlags.MayNeverReturn())
                {
                    // When the version is unknown, IsPhp7 gives null, which is treated as false,
                    // so the keyword-null style is used instead of the nullable style.
                    return locals.TypeRefContext.ToString(locals.GetResolvedResultType(routine),
                        preferShortTypeNames: true, displayOnlyObjType: false, phpDocArrayTypes: true, IsPhp7(project) ?? false
                            ? TypeRefContext.NullTypeSyntax.NullableType
                            : TypeRefContext.NullTypeSyntax.KeywordNull,
                        routine.NamingCtx,
                        TypeRefContext.QualifiedNameToStringType.FullyQualifiedName,
                        maxLength: 3);
                }
                else
                {
                    return PHPDoc.NeverTypeName;
                }
            }
            else
            {
                return StaticClassName.Value;
            }
        }

        /// <summary>
        /// Emits the routine-level hints: the return type and lambda parameter types when the
        /// heading overlaps the span, or a property type for get hooks, and then the per-expression
        /// hints for everything in the routine's scope.
        /// </summary>
        void HandleRoutine(List<InlayHintValue> inlays, Span span, IProject project, IRoutine routine, Span heading, InlayHintsFeatures features)
        {
            // Without analysis results no hint of any kind is produced for this routine, including
            // parameter names on calls inside it.
            if (!TryAnalyseRoutine(project, routine, out var locals))
            {
                return;
            }

            if (heading.IsValid && heading.IntersectsWith(span))
            {
                // Named functions and anonymous functions are switched on by separate flags, and
                // the hint records whichever flag applied.
                var feature = routine.Element is INamedFunctionDeclaration ? InlayHintsFeatures.InferedReturnType : InlayHintsFeatures.InferedReturnTypeAnonymous;

                // Only routines without a declared return type get a hint, and constructors and
                // destructors are excluded. For example, an untyped method inferred to return int
                // gets ": int" right after its heading.
                if (routine.ReturnType == null && (features & feature) != 0 && !RoutineHelpers.IsConstructor(routine) && !RoutineHelpers.IsDestructor(routine) && routine.Element.ContainingElement != null)
                {
                    var returnType = ToString(project, routine, locals);

                    inlays.Add(new InlayHintValue
                    {
                        Label = ": " + returnType,
                        Position = heading.End,
                        Feature = feature
                    });
                }

                // Parameter type hints are limited to lambdas, and only to parameters that have no
                // type hint of their own.
                if ((features & InlayHintsFeatures.InferedParameterType) != 0 && routine.Element is ILambdaExpression)
                {
                    var formalParams = routine.Signature.FormalParams;

                    if (formalParams != null)
                    {
                        foreach (var param in formalParams)
                        {
                            if (param != null)
                            {
                                if (param.TypeHint == null)
                                {
                                    if (State.HasInferredType(param, out var ctx, out var mask))
                                    {
                                        // A void or any mask carries no useful type, so no hint is
                                        // added for it.
                                        if (!mask.IsVoidOrAnyType)
                                        {
                                            // The trailing space and the position at the start of
                                            // the parameter make the type read like a written type
                                            // hint in front of it.
                                            inlays.Add(new InlayHintValue
                                            {
                                                Label = ctx.ToString(mask, true, false, true, TypeRefContext.NullTypeSyntax.KeywordNull, routine.NamingCtx, TypeRefContext.QualifiedNameToStringType.FullyQualifiedName, maxLength: 3) + " ",
                                                Position = param.Span.Start,
                                                Feature = InlayHintsFeatures.InferedParameterType
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Without a valid heading, the only routine-level hint left is the inferred
                // property type taken from a property hook.
                if ((features & InlayHintsFeatures.InferedPropertyType) != 0 && RoutineHelpers.IsPropertyHook(routine, out var propertyRef, out var hookType))
                {
                    // only handle "get" hooks
                    if (hookType == null)
                    {
                        // Only the get hook defines the property's read type; other hook names are
                        // ignored.
                        if (routine.Name.QualifiedName.Name.Equals(Renvilia.PHP.ControlFlow.NameUtils.SpecialNames.@get))
                        {
                            if (propertyRef.Span.IntersectsWith(span) && routine.Element.ContainingElement != null)
                            {
                                // The label ends with a space and sits at the start of the
                                // property, like a declared property type.
                                inlays.Add(new InlayHintValue
                                {
                                    Label = ToString(project, routine, locals) + " ",
                                    Position = propertyRef.Span.Start,
                                    Feature = InlayHintsFeatures.InferedPropertyType
                                });
                            }
                        }
                    }
                }
            }

            // Walking the scope costs a tables lookup and a graph build, so it runs only when at
            // least one of the four expression-level features is on.
            if ((features & (InlayHintsFeatures.NamedParameter | InlayHintsFeatures.ParameterByRef | InlayHintsFeatures.VariableTypes | InlayHintsFeatures.TraceTypes)) != 0)
            {
                var tables = _tablesProvider.Invoke(project);
                var graph = ClassRefGraph.Get(tables);

                foreach (var element in routine.Element.ElementsInScope<ILangElement>())
                {
                    if (element is IExpression expr)
                    {
                        // The routine is passed both as the routine and as its own type context
                        // for resolving names in expressions.
                        HandleExpression(inlays, span, project, routine, expr, features, locals, tables, graph, routine, routine.NamingCtx);
                    }
                    else if (element is PHPDocStmt doc)
                    {
                        HandleDocBlock(inlays, span, project, doc.PHPDoc, features, locals, tables, graph, routine, routine.NamingCtx);
                    }
                }
            }
        }

        /// <summary>
        /// Adds trace-type hints for expressions written inside trace tags of a doc comment,
        /// showing the analysed type right after each expression.
        /// </summary>
        void HandleDocBlock(List<InlayHintValue> inlays, Span span, IProject project, Renvilia.PHP.Ast.DocBlock.IDocBlock docblock, InlayHintsFeatures features, LocalsTable locals, ITables tables, ClassRefGraph graph, ITypeContext types, NamingContext naming)
        {
            if ((features & InlayHintsFeatures.TraceTypes) != 0)
            {
                foreach (var trace in docblock.OfType<TraceTag>())
                {
                    if (trace.Expression != null)
                    {
                        // Expressions whose type mask is zero are skipped, along with tag
                        // expressions that are not Expression nodes.
                        if (trace.Expression is Expression expr && expr.TypeInfoValue != 0)
                        {
                            if (expr.Span.IntersectsWith(span))
                            {
                                var tooltip = locals.TypeRefContext.ToString(expr.TypeInfoValue, true, false, true, TypeRefContext.NullTypeSyntax.KeywordNull, naming, default(TypeRefContext.QualifiedNameToStringType), maxLength: 3);

                                inlays.Add(new InlayHintValue
                                {
                                    Label = ": " + tooltip,
                                    Position = expr.Span.End,
                                    Feature = InlayHintsFeatures.TraceTypes
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches one expression by kind: function, method and static calls, indirect calls and
        /// new expressions lead to parameter hints, and statement-level assignments lead to
        /// variable type hints.
        /// </summary>
        void HandleExpression(List<InlayHintValue> inlays, Span span, IProject project, IRoutine routine, IExpression expr, InlayHintsFeatures features, LocalsTable locals, ITables tables, ClassRefGraph graph, ITypeContext types, NamingContext naming)
        {
            // Without span overlap or analysis results nothing is added for this expression.
            if (!expr.Span.IntersectsWith(span) || locals == null)
            {
                return;
            }

            if (expr is FunctionCall call)
            {
                // Signatures marked as callable conversion are skipped along with empty ones, so
                // no parameter hints are produced for them.
                if (call.CallSignature.IsEmpty || call.CallSignature.IsCallableConvert)
                {
                    return;
                }

                if (call is DirectFcnCall fcn)
                {
                    // A call that is not a member access is looked up as a global function, first
                    // in the valid tables and then in the user tables.
                    if (fcn.IsMemberOf == null)
                    {
                        var function = PhpMemberResolution.GetFunction(tables, _undefinedTablesProvider?.Invoke(project), fcn.FullName, out _);
                        if (function != null)
                        {
                            HandleParameters(inlays, tables, locals.TypeRefContext, function, call.CallSignature, features);
                        }
                    }
                    else if (fcn.IsMemberOf.TypeInfoValue != TypeRefMask.AnyType)
                    {
                        HandleMethodCall(inlays, tables, routine, graph, locals.TypeRefContext, fcn.IsMemberOf.TypeInfoValue, null, fcn.FullName.Name.QualifiedName.Name, fcn, features);
                    }
                }
                else if (call is DirectStMtdCall static_call)
                {
                    // A named target class is passed as the type reference with an empty mask; any
                    // other target is turned into an object type mask, without subclasses, from
                    // the analysed types.
                    var targetTypeMask = static_call.TargetType is INamedTypeRef
                        ? default
                        : locals.TypeRefContext.AsObjectTypeMask(static_call.TargetType, types, graph, true).WithoutSubClasses;

                    HandleMethodCall(inlays, tables, routine, graph, locals.TypeRefContext, targetTypeMask, static_call.TargetType, static_call.MethodName.Name, static_call, features);
                }
                else if (call is IndirectFcnCall icall && icall.IsMemberOf == null)
                {
                    // For a call through a variable, the first lambda type among the callee's
                    // object types that exposes a callable signature supplies the parameters.
                    foreach (var type in locals.TypeRefContext.GetObjectTypes(icall.NameExpr.TypeInfoValue))
                    {
                        if (type.IsLambda)
                        {
                            if (type is ICallableTypeRef lambda)
                            {
                                HandleParameters(inlays, tables, locals.TypeRefContext, lambda, call.CallSignature, features);
                                break;
                            }
                        }
                    }
                }
            }
            else if (expr is NewEx @new)
            {
                // A class named directly resolves its constructor through the class graph;
                // otherwise the analysed type of the new expression is searched.
                if (@new.ClassNameRef is INamedTypeRef named)
                {
                    var ctor = graph[named.ClassName].ResolveConstructor();
                    if (ctor.HasValue)
                    {
                        HandleParameters(inlays, tables, locals.TypeRefContext, ctor.Member, @new.CallSignature, features);
                    }
                }
                else
                {
                    // The first candidate class with a resolvable constructor wins, and later
                    // candidates are not looked at.
                    foreach (var type in locals.TypeRefContext.GetObjectTypes(@new.TypeInfoValue))
                    {
                        var ctor = graph[type.QualifiedName].ResolveConstructor();
                        if (ctor.HasValue)
                        {
                            HandleParameters(inlays, tables, locals.TypeRefContext, ctor.Member, @new.CallSignature, features);
                            break;
                        }
                    }
                }
            }
            else if ((features & InlayHintsFeatures.VariableTypes) != 0 && expr is AssignEx ass && ass.ContainingElement is ExpressionStmt)
            {
                HandleAssignment(inlays, locals.TypeRefContext, naming, ass, features);
            }
        }

        /// <summary>
        /// Resolves the called method into a pooled list of candidates and emits parameter hints
        /// from the first candidate that has a value; the return value of the resolution is not
        /// used.
        /// </summary>
        void HandleMethodCall(List<InlayHintValue> inlays, ITables tables, IRoutine routine, ClassRefGraph graph, TypeRefContext ctx, TypeRefMask targetTypeMask, TypeRef staticTypeRef, Name methodName, FunctionCall element, InlayHintsFeatures features)
        {
            using (Renvilia.PHP.DocComments.ObjectPool.ListPool<PhpMemberResolution.ResolvedMember<ITableFunction>>.Scoped(out var functions))
            {
                var result = PhpMemberResolution.ResolveMethodCall(routine, graph, ctx, functions, targetTypeMask, staticTypeRef, methodName, element.CallSignature);

                foreach (var resolved in functions)
                {
                    if (resolved.HasValue)
                    {
                        HandleParameters(inlays, tables, ctx, resolved.Member, element.CallSignature, features);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a parameter name is worth showing in front of an argument. An empty name
        /// is never shown, and with suppression on, a plain variable whose name equals the
        /// parameter name is dropped, so passing a variable named count to a parameter named count
        /// gives no hint.
        /// </summary>
        static bool IsAllowedParameterName(string name, IExpression argument, InlayHintsFeatures features)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            if ((features & InlayHintsFeatures.SuppressParameterNameMatchingArgument) != 0)
            {
                // Only a simple variable that is not a member access is compared; properties and
                // other expressions always keep their hint.
                if (argument is DirectVarUse var && var.IsMemberOf == null)
                {
                    if (var.VarName.Value == name)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds parameter name hints for attribute arguments by treating each attribute as a call
        /// to its class constructor; nothing is done unless named parameter hints are enabled.
        /// </summary>
        void HandleAttributes(List<InlayHintValue> inlays, Span span, IProject project, IRoutine routine, LangElement element, InlayHintsFeatures features)
        {
            if ((features & InlayHintsFeatures.NamedParameter) == 0)
            {
                return;
            }

            var attributes = element.GetAttributes();
            if (attributes == null)
            {
                return;
            }

            for (int i = 0; i < attributes.Count; i++)
            {
                var group = attributes[i];
                foreach (var attribute in group.Attributes)
                {
                    // Each attribute is tested against the span separately, since the element that
                    // owns it was not tested by the caller.
                    if (((ITreeNode)attribute).Span.IntersectsWith(span))
                    {
                        if (!attribute.CallSignature.IsEmpty)
                        {
                            var tables = _tablesProvider.Invoke(project);
                            // The graph is built from a second call to the tables provider rather
                            // than from the tables variable fetched on the line before.
                            var graph = ClassRefGraph.Get(_tablesProvider.Invoke(project));

                            if (attribute.ClassRef is INamedTypeRef named)
                            {
                                var tnode = graph[named.ClassName];
                                if (tnode.Exists)
                                {
                                    var ctor = tnode.ResolveConstructor();
                                    if (ctor.HasValue)
                                    {
                                        // No type context is passed here, so overload selection in
                                        // HandleParameters gets a null context.
                                        HandleParameters(inlays, tables, null, ctor.Member, attribute.CallSignature, features);
                                    }
                                }
                            }

                            foreach (var expr in attribute.ElementsInScope<IExpression>())
                            {
                                // The attribute supplies its own type context and naming context
                                // for nested expressions.
                                HandleExpression(inlays, span, project, routine, expr, features, null, tables, graph, TypeContextExtensions.Create(attribute), Renvilia.PHP.ControlFlow.NameUtils.GetNamingContext(attribute));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the arguments of a call against the resolved function and adds name and
        /// by-reference hints. Pairs stop at the shorter of the two lists, so three arguments to a
        /// two-parameter function give hints for positions 0 and 1 only.
        /// </summary>
        void HandleParameters(List<InlayHintValue> inlays, ITables tables, ITypeRefContext ctx, ITableFunction function, CallSignature signature, InlayHintsFeatures features)
        {
            if (signature.IsEmpty)
            {
                return;
            }

            var parameters = signature.Parameters;
            var count = function.ParamsCount;

            for (int i = 0; i < parameters.Length && i < count; i++)
            {
                var param = parameters[i];

                // After a spread argument, positions no longer line up with parameters, so the
                // walk stops at the first one.
                if (param.IsUnpack)
                {
                    break;
                }

                var fn = function as IFunctionNode;
                // A merged function that is not a function node is narrowed to its best overload
                // for the current environment and signature, and falls back to the first loaded
                // entry when none is selected.
                if (fn == null && MergedTableNode<MergedFunction, ITableFunction>.IsMerged(function, out var loaded))
                {
                    if (MergedFunctionHelper.TrySelectBestOverload(loaded, tables.EnvironmentIdOrDefault(), signature, ctx, out var overload))
                    {
                        fn = overload as IFunctionNode;
                    }
                    else
                    {
                        fn = loaded[0] as IFunctionNode;
                    }
                }

                if ((features & InlayHintsFeatures.NamedParameter) != 0)
                {
                    // Arguments that are already named, or that have no expression, get no name
                    // hint; neither does a function with no usable function node.
                    if (param.Expression != null && !param.IsNamedArgument && fn != null)
                    {
                        string paramName = fn.GetParameterName(i);
                        if (IsAllowedParameterName(paramName, param.Expression, features))
                        {
                            // The hint goes before the argument's expression, and its tooltip
                            // comes from the parameter summary only when that feature flag is set.
                            inlays.Add(new InlayHintValue
                            {
                                Label = (paramName) + ": ",
                                Position = param.Expression.ExpressionStart(),
                                Feature = InlayHintsFeatures.NamedParameter,
                                Tooltip = (features & InlayHintsFeatures.NamedParameterTooltipFromSummary) != 0
                                    ? fn.GetParameterSummary(i)
                                    : null,
                            });
                        }
                    }
                }

                if ((features & InlayHintsFeatures.ParameterByRef) != 0)
                {
                    // The ampersand hint marks variable-like arguments passed to a by-reference
                    // parameter without an explicit ampersand; this test uses the function as
                    // resolved, not the selected overload.
                    if (param.Ampersand == false && param.Expression is VarLikeConstructUse && function.IsParamByRef(i))
                    {
                        inlays.Add(new InlayHintValue
                        {
                            Label = "&",
                            Position = param.Expression.ExpressionStart(),
                            Feature = InlayHintsFeatures.ParameterByRef,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Shows the analysed type of the assigned value after the assigned target, unless the
        /// value is a literal or object creation with suppression on, or the target is an array.
        /// </summary>
        void HandleAssignment(List<InlayHintValue> inlays, TypeRefContext ctx, NamingContext naming, AssignEx assignment, InlayHintsFeatures features)
        {
            if ((features & InlayHintsFeatures.SuppressVariableTypesFromLiterals) != 0)
            {
                if (assignment.RValue is Literal || assignment.RValue is NewEx)
                {
                    return;
                }
            }

            // Array targets are skipped because one type after the whole list would not describe
            // its parts.
            if (assignment.LValue is ArrayEx array)
            {
                return;
            }

            var label = ctx.ToString(assignment.RValue.TypeInfoValue, preferShortTypeNames: true, displayOnlyObjType: false, phpDocArrayTypes: true, TypeRefContext.NullTypeSyntax.KeywordNull, naming, default(TypeRefContext.QualifiedNameToStringType), maxLength: 3);
            // Labels longer than 32 characters are cut to their first 28 characters plus "...", so
            // a 40-character type becomes 31 characters, while a label of exactly 32 characters is
            // kept whole.
            if (label.Length > 32)
            {
                label = label.Substring(0, 28) + "...";
            }

            // The ": type" label is placed at the end of the target, like a type annotation on the
            // variable.
            inlays.Add(new InlayHintValue
            {
                Label = ": " + label,
                Position = assignment.LValue.Span.End,
                Feature = InlayHintsFeatures.VariableTypes,
            });
        }
    }
}
