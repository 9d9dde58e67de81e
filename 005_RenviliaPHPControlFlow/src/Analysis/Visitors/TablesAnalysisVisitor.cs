/*
 * Infers PHP expression types over a routine's control-flow graph while resolving functions,
 * methods, constants, classes, properties and globals against an ITables symbol source. Each visit
 * clears a per-routine set of dynamic property types, seeds it from the containing class's field
 * and promoted-parameter initializers when the routine is a constructor, lets the base expression
 * visitor walk the graph through the Handle* overrides here, and finally writes the collected
 * types into the tables when they accept them. Calls share one path that types arguments, binds
 * templates, picks return types and applies post-flow assertions to narrow variables. The Check*
 * and Report* members are empty virtual hooks for subclasses to emit diagnostics. Requires2ndPass
 * and Is2ndPass decide when dynamic property types are trusted and when unreachable-code results
 * are produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;

using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Environments;

using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Dynamic;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.Nodes;
using RoutineHelpers = Renvilia.PHP.ControlFlow.Analysis.RoutineHelpers;


namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    using ClassTypeRef = Renvilia.PHP.ControlFlow.TypeRef.ClassTypeRef;

    /// <summary>
    /// Extends the expression visitor with symbol-table lookups; the overrides below first compute
    /// a type and then call the matching empty hook, so a subclass only has to override the hooks
    /// to get diagnostics at the right points.
    /// </summary>
    internal class TablesAnalysisVisitor : ExpressionAnalysisVisitor, ICommonErrorSink, IAnalysisVisitor
    {
        #region Fields

        /// <summary>
        /// Delegate that HandleLambdaReturnType calls to analyse a closure body; when it is null
        /// every lambda return type is taken as any type.
        /// </summary>
        private readonly LambdaFunctionExprHandler _handleLambdaExpr;
        /// <summary>
        /// Symbol source for functions, constants, files, classes and global variables; the
        /// constructor rejects null, so the rest of the class uses it without checks.
        /// </summary>
        private readonly ITables _tables;
        /// <summary>
        /// Only passed alongside _tables to PhpMemberResolution.GetFunction when a plain function
        /// name is resolved.
        /// </summary>
        private readonly ITables _tablesWithUndefinedSymbols;
        /// <summary>
        /// Built lazily from _tables by the ClassGraph property on first use and reused afterwards.
        /// </summary>
        private ClassRefGraph _graph;

        /// <summary>
        /// Property types gathered during one VisitCFG: cleared at its start, filled by constructor
        /// initializers and by property writes in HandleFieldUse, and written to IDynamicTables at
        /// its end.
        /// </summary>
        private readonly DynamicPropertySet _properties;

        /// <summary>
        /// The same tables object viewed as an analysis extension; it is null when the tables do
        /// not implement the interface, so every use is null-conditional or null-checked.
        /// </summary>
        private readonly ICfgAnalysisExtension _extension;

        #endregion

        public TablesAnalysisVisitor(TypeRefContext typeRefCtx, LambdaFunctionExprHandler handleLambdaExpr, ITables tables, IRoutine routine, AnalysisContext context, PhpEnvironmentId environmentId, ITables tablesWithUndefinedSymbols)
            : base(typeRefCtx, routine)
        {
            // Only tables and routine are validated; the lambda handler may be null (handled
            // later) and the remaining arguments are stored as given.
            if (tables == null || routine == null) throw new ArgumentNullException();

            _handleLambdaExpr = handleLambdaExpr;
            _tables = tables;
            _tablesWithUndefinedSymbols = tablesWithUndefinedSymbols;
            // Extension support is discovered from the tables object itself rather than passed in
            // separately.
            _extension = tables as ICfgAnalysisExtension;

            // The property set shares the visitor's TypeRefContext, so masks stored in it can be
            // merged directly with masks computed here.
            _properties = new DynamicPropertySet(typeRefCtx, routine);

            this.AnalysisContext = context;
            this.EnvironmentId = environmentId;
        }

        #region Properties

        public ITables Tables => _tables;
        /// <summary>
        /// Resolved on first access from _tables and cached in _graph for the rest of the visitor's
        /// life.
        /// </summary>
        public ClassRefGraph ClassGraph => _graph ??= ClassRefGraph.Get(_tables);
        public PhpEnvironmentId EnvironmentId { get; }

        internal AnalysisContext AnalysisContext { get; }

        /// <summary>
        /// Returns false both when the tables do not implement IServerVariableProvider and when its
        /// Provider is null; only a non-null provider yields true.
        /// </summary>
        bool TryGetServerVariableProvider(out IWellKnownArrayVariableProvider provider)
        {
            var p = (Tables as IServerVariableProvider)?.Provider;
            provider = p;
            return p != null;
        }
        #endregion


        #region Helper methods

        /// <summary>
        /// Asks the callee for its return type in this routine's context. The pass flags are pushed
        /// into the analysis context first and Requires2ndPass is read back afterwards, so a callee
        /// whose type is not yet known can request a second pass of the calling routine.
        /// </summary>
        TypeRefMask GetReturnType(FunctionCallContext call)
        {
            var context = this.AnalysisContext;
            context.Is2ndPass = this.Is2ndPass;
            context.Requires2ndPass = this.Requires2ndPass;

            var ret = call.Function.GetReturnType(TypeRefContext, call, ref context);

            Requires2ndPass = context.Requires2ndPass;

            // When the return type is a template argument, each constraint with a simple name is
            // bound from the call's actual arguments; for a function declaring @template T and
            // returning T, a call passing a Foo adds Foo to the result, while a binding that
            // yields any type adds nothing.
            if (TypeRefContext.IsTypeArgument(ret))
            {
                var constrains = TypeRefContext.TypeArgumentsConstraints(ret);
                foreach (var item in TypeRefContext.GetTypes(constrains))
                {
                    if (item.QualifiedName.IsSimpleName)
                    {
                        if (call.TryBindTemplateType(item.QualifiedName.Name, TypeRefContext, out var arg))
                        {
                            if (!arg.IsAnyType)
                            {
                                ret |= arg;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Nullable result from PhpMemberResolution; callers in this class compare it with true, so
        /// an undecided null is handled like a non-static access.
        /// </summary>
        protected bool? IsStaticCall(Renvilia.PHP.Syntax.Ast.TypeRef callerTypeRef)
        {
            return PhpMemberResolution.IsStaticCall(Routine, ClassGraph, callerTypeRef);
        }

        /// <summary>
        /// Follows the callee's by-ref flag for pindex, except that extract and array_multisort
        /// return false so their arguments are visited and type-checked as ordinary by-value
        /// arguments.
        /// </summary>
        protected bool IsParamByRef(FunctionCallContext fncCall, QualifiedName fncName, ActualParam p, int pindex)
        {
            if (fncCall.Function.IsParamByRef(pindex))
            {
                if (pindex == 0 && fncName == NameUtils.SpecialNames.extract)
                {
                    // extract affects local variables if and only if EXTR_REFS is passed
                    // documented in PHP stubs
                    if (fncCall.Parameters.Length <= 1 ||
                        !((fncCall.Parameters[1].Expression as GlobalConstUse)?.Name.Name.Equals("EXTR_REFS") ?? false))
                    {
                        // EXTR_REFS is not passed: extract is not affecting local variable table
                        return false;
                    }
                }

                if (fncName == NameUtils.SpecialNames.array_multisort)
                {
                    // only the 1st parameter is marked by ref, 
                    // but can be followed by either "modifier flag" constants or another array, 
                    // all of which are evaluated again and also must be passed by ref
                    // and nested associative arrays are not supported (rare)
                    // just skip it:
                    return false;
                }

                return true;
            }

            return false;
        }

        protected override bool TryGetTypeFromDocBlock(IAstNode node, in VariableName variableName, bool mustBeNamed, out TypeRefMask tmask)
        {
            var phpdoc = node?.GetPHPDoc(); // null when forcing alternative syntax ("GetPHPDoc" encapsulates this)
            if (phpdoc != null)
            {
                // Stays default, with a null Value, until a name or global tag supplies a variable
                // name for later unnamed @var tags.
                VariableName currentVarName = default;

                foreach (var entry in phpdoc)
                {
                    if (entry is VarTag vartag && vartag.TypeName != null)
                    {
                        var varname = vartag.Variable.HasValue ? vartag.Variable.Name : currentVarName;
                        // Example: entries "@global $x" then "@var int" make varname x, so a
                        // request for $x gets int; a request for $y gets nothing unless
                        // mustBeNamed is false and no name was set.
                        if (varname == variableName || (varname.Value == null && !mustBeNamed))
                        {
                            tmask = PHPDoc.GetTypeMask(this.TypeRefContext, vartag.TypeName, NameUtils.GetNamingContext(phpdoc), Routine, null);

                            // ok:
                            return true;
                        }
                    }
                    else if (entry is NameTag nametag)
                    {
                        currentVarName = nametag.Variable.Name;
                    }
                    else if (entry is GlobalTag globTag)
                    {
                        currentVarName = globTag.Variable.Name;
                    }
                }
            }

            tmask = TypeRefMask.AnyType;
            return false;
        }

        /// <summary>
        /// Only merged table entries carry several overloads; the best one for this environment and
        /// call signature is returned, and any other entry, or a merged one with no match, is
        /// returned unchanged.
        /// </summary>
        protected ITableFunction SelectAppliableOverload(ITableFunction info, CallSignature callsignature)
        {
            if (MergedTableNode<MergedFunction,ITableFunction>.IsMerged(info, out var overloads))
            {
                if (MergedFunctionHelper.TrySelectBestOverload(overloads, this.EnvironmentId, callsignature, default, out var selected))
                {
                    return selected;
                }
            }

            return info;
        }
        #endregion

        /// <summary>
        /// Order matters: property types are reset, seeded from constructor initializers, updated
        /// by the base graph walk, written to dynamic tables, and only then are unreachable blocks
        /// and exit paths examined.
        /// </summary>
        public override void VisitCFG(ControlFlowGraph cfg)
        {
            // Clearing first keeps the collected property types limited to what this visit
            // observes.
            _properties.Clear();

            // inject default property values
            if (Routine.Element is MethodDecl method && method.Name.Name.IsConstructName)
            {
                // Field initializer types are seeded before the body is walked, so property reads
                // inside the constructor body already see them.
                AnalyzeCtorInit(method);
            }

            base.VisitCFG(cfg);

            // writes _properties into the table
            if (_tables is IDynamicTables dyn)
            {
                // Written after the base walk so every property write seen in the routine is
                // included.
                _properties.WriteProperties(dyn);
            }

            // Unreachable-block results are produced only on the final pass: either no second pass
            // was requested or this visit is the second one.
            if (!Requires2ndPass || Is2ndPass)
            {
                // Find unreachable blocks
                var preprocessState = UnreachableBlockVisitor.CollectUnreachableBlocks(cfg);

                // Handle unreachable state (do exits cannot be reached, do we throw an exception, etc?)
                HandleUnreachableBlocks(preprocessState);

                // Check end of routine to see if it is reachable
                CheckExitPaths(cfg, preprocessState);
            }
        }

        /// <summary>
        /// Gets expected variable or property type based on a type-reference or phpdoc.
        /// </summary>
        private TypeRefMask GetPropertyExpectedType(Renvilia.PHP.Syntax.Ast.TypeRef tref, IDocBlock phpdoc, Expression initializer)
        {
            if (tref != null)
            {
                // A declared class type also accepts its subclasses, so the mask is widened with
                // WithSubClasses.
                return TypeRefContext.GetTypeMask(tref, Routine).WithSubClasses;
            }
            else if (phpdoc != null)
            {
                var varTag = phpdoc.GetElementOfType<VarTag>();
                if (varTag != null && varTag.TypeName != null)
                {
                    var mask = PHPDoc.GetTypeMask(TypeRefContext, varTag.TypeName, NameUtils.GetNamingContext(phpdoc), Routine, null);

                    // variable which was initialized with "null" is nullable by default
                    if (!mask.IsAnyType && AstUtils.IsNull(initializer))   // unless declared explicitly otherwise in the type hint, its initialized with a useless null
                    {
                        mask |= TypeRefContext.GetNullTypeMask();
                    }

                    //
                    return mask.WithHintFlag;
                }
            }

            //
            return 0;
        }

        /// <summary>
        /// Walks every member of the constructor's class: field and constant initializers are
        /// visited in the constructor's type context, initialized field types are stored into
        /// _properties, and promoted constructor parameters with defaults are then handled the same
        /// way.
        /// </summary>
        private void AnalyzeCtorInit(MethodDecl ctor)
        {
            var type = ctor.ContainingType;
            var mbrs = type.Members;
            for (int i = 0; i < mbrs.Count; i++)
            {
                var member = mbrs[i];

                //
                if (member is FieldDeclList fields)
                {
                    var src_phpdoc = fields.PHPDoc;
                    var src_type = fields.Type;
                    var fl = fields.Fields;
                    for (int f = 0; f < fl.Count; f++)
                    {
                        var field = fl[f];

                        if (field.Initializer != null)
                        {
                            // set initial context on field initializer
                            field.Initializer.SetProperty<TypeRefContext>(this.TypeRefContext);

                            // Visiting computes TypeInfoValue on the initializer, which both the
                            // assignment check and the property record below read.
                            VisitElement(field.Initializer);

                            var expectedPropertyType = GetPropertyExpectedType(src_type, src_phpdoc, field.Initializer);
                            // Any type or void means nothing was declared, and a hint flag means
                            // the type came from PHPDoc; only a native declaration reaches the
                            // assignment check.
                            if (!expectedPropertyType.IsAnyType && !expectedPropertyType.IsVoid && !expectedPropertyType.IsHint)
                            {
                                CheckPropertyAssignment(
                                    field.Name,
                                    field.NameSpan,
                                    Routine.GetSelfTypeRef(this.TypeRefContext), type.Name.Span,
                                    expectedPropertyType, field.Initializer.TypeInfoValue, field.Initializer.Span);
                            }

                            //
                            _properties.SetPropertyType(new DynamicPropertyKey(type.QualifiedName, field.Name), field.Initializer.TypeInfoValue);
                        }
                    }
                }
                else if (member is ConstDeclList consts)
                {
                    // initializes the values:
                    var cl = consts.Constants;
                    // Constant initializers are visited only so their expressions get types and
                    // values; nothing is stored for them.
                    for (int c = 0; c < cl.Count; c++)
                    {
                        var con = cl[c];
                        if (con.Initializer != null)
                        {
                            con.Initializer.SetProperty<TypeRefContext>(this.TypeRefContext);
                            VisitElement(con.Initializer);
                        }
                    }
                }
            }

            // constructor property
            foreach (var formal_param in ctor.Signature.FormalParams)
            {
                // Only promoted parameters count here, and only those with a default value, since
                // the default is the value the property starts with.
                if (formal_param != null && formal_param.IsConstructorProperty)
                {
                    if (formal_param.InitValue != null)
                    {
                        // set initial context on the init value
                        formal_param.InitValue.SetProperty<TypeRefContext>(this.TypeRefContext);

                        VisitElement(formal_param.InitValue);

                        // A typed promoted parameter is checked against its hint; an untyped one
                        // has its default's type recorded as the property type instead, so typed
                        // ones never enter _properties here.
                        if (formal_param.TypeHint != null)
                        {
                            CheckPropertyAssignment(
                                formal_param.Name,
                                formal_param.Name.Span,
                                Routine.GetSelfTypeRef(this.TypeRefContext), type.Name.Span,
                                this.TypeRefContext.GetTypeMask(formal_param.TypeHint, Routine).WithSubClasses,
                                formal_param.InitValue.TypeInfoValue,
                                formal_param.InitValue.Span);
                        }
                        else
                        {
                            _properties.SetPropertyType(new DynamicPropertyKey(type.QualifiedName, formal_param.Name.Name), formal_param.InitValue.TypeInfoValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For an include or require whose value is used, with a target that evaluates to a
        /// constant string, finds the included file in the tables and takes its returned type from
        /// that file's LocalsTable.
        /// </summary>
        public override void VisitIncludingEx(IncludingEx x)
        {
            base.VisitIncludingEx(x);

            //
            if (x.ContainingElement is not ExpressionStmt && ExpressionValue.TryGetValue(x.Target, out var targetValue))
            {
                var filename = targetValue as string;
                if (filename != null)
                {
                    try
                    {
                        // GetFullPath throws on malformed paths; the exception is swallowed and
                        // the unnormalised string is looked up instead.
                        filename = System.IO.Path.GetFullPath(filename);
                    }
                    catch { }

                    var file = _tables.GetFile(filename) ?? _tables.GetFile("file:///" + filename.Replace('\\', '/'));

                    if (file != null && file.Ast.TryGetProperty<LocalsTable>(out var locals))
                    {
                        var ret = locals.ReturnType;
                        // The returned mask belongs to the included file's type context and is
                        // translated with AddToContext before use here.
                        x.TypeInfoValue = (ulong)(TypeRefContext.AddToContext(locals.TypeRefContext, ret));
                    }
                }
            }
        }

        #region Lefthand Operands

        /// <summary>
        /// The base call resolves both sides first, so CheckAssignment sees typed operands; the
        /// assigned target's type is the expression's result.
        /// </summary>
        protected override TypeRefMask VisitAssignEx(VarLikeConstructUse lValue, Expression rValue, Operations op)
        {
            // tries to resolve the value type, dereference the object type, finds out field info, etc.
            base.VisitAssignEx(lValue, rValue, op);

            CheckAssignment(lValue, rValue, op);

            return lValue.TypeInfoValue;
        }

        public override void VisitThrowEx(Renvilia.PHP.Syntax.Ast.ThrowEx x)
        {
            base.VisitThrowEx(x);

            // The hook runs after the base visit so the thrown expression already has a type.
            CheckThrowExpression(x.Expression);
        }

        /// <summary>
        /// Resolves:
        /// - dynamic local variable access
        /// - "this" property access
        /// - global variable
        /// </summary>
        protected override void VisitDirectVarUse(DirectVarUse x, Access access, ConditionBranch branch)
        {
            // The base call types the variable first; the narrowing below then works on that type.
            base.VisitDirectVarUse(x, access, branch);

            if (x.IsMemberOf == null)   // a variable, not a property access (otherwise handled in HandleFieldUse)
            {
                CheckLocalVarAccess(x, access);

                // In a condition assumed true, such as if ($x), the variable cannot be null, so
                // null is removed from its type for this branch.
                if (branch == ConditionBranch.ToTrue)
                {
                    var notNull = TypeRefContext.WithoutNull((TypeRefMask)x.TypeInfoValue);
                    if (notNull != (TypeRefMask)x.TypeInfoValue)
                    {
                        // When null was the only known type, removal leaves nothing; names ending
                        // in "Text" or starting with "str" then become string and any other name
                        // becomes any type.
                        if (notNull.IsVoid)
                        {
                            if (x.VarName.Value.EndsWith("Text") || x.VarName.Value.StartsWith("str"))
                            {
                                notNull = TypeRefContext.GetStringTypeMask();
                            }
                            else
                            {
                                notNull = TypeRefMask.AnyType;
                            }
                        }

                        // State is written only when removing null actually changed the mask.
                        State.SetVar(x.VarName, notNull);
                    }
                }
            }
        }

        protected override void VisitInstanceOfEx(InstanceOfEx x, ConditionBranch branch)
        {
            base.VisitInstanceOfEx(x, branch);

            // The check hook sees the operands after the base visit has typed them.
            CheckInstanceOfEx(x);
        }

        protected override bool? IsAssignableFromHelper(QualifiedName self, QualifiedName type)
        {
            return ClassGraph.IsAssignableFrom(self, type);
        }

        /// <summary>
        /// Whenever the instanceof is evaluated to <c>true</c>, we can get this information to refine the type of a variable in control flow graph.
        /// </summary>
        protected override TypeRefMask MergeInstanceOfToTrue(TypeRefMask varType, TypeRefMask ofType)
        {
            var ofTypes = TypeRefContext.GetObjectTypes(ofType);
            if (!varType.IsAnyType && ofTypes.IsSingle)
            {
                var newRefMask = ofTypes.FirstOrDefault();

                var ofClassType = ClassGraph[newRefMask.QualifiedName];
                if (!ofClassType.IsInterface) // Even if var is interface type, does not necessarily implement object of class type
                {
                    foreach (var type in TypeRefContext.GetObjectTypes(varType))
                    {
                        var classObj = ClassGraph[type.QualifiedName];

                        if (classObj.IsInterface || newRefMask.QualifiedName == type.QualifiedName || ClassGraph.IsAssignableFrom(newRefMask.QualifiedName, classObj))
                        {
                            ofType |= TypeRefContext.GetTypeMask(type);
                        }
                    }
                }
                else
                {
                    ofType |= TypeRefContext.GetObjectsFromMask(varType);
                }
            }

            return ofType;
        }

        /// <summary>
        /// True for any type, because it may be downcast at run time; otherwise true as soon as one
        /// object type in the mask is assignable to self, and false for masks holding no object
        /// types, such as plain int.
        /// </summary>
        protected bool IsAssignableFrom(QualifiedName self, in TypeRefMask type)
        {
            if (type.IsAnyType)
            {
                // Can be downcasted
                return true;
            }

            foreach (var other in TypeRefContext.GetObjectTypes(type))
            {
                if (ClassGraph.IsAssignableFrom(self, other.QualifiedName))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region Expression nodes

        public override void VisitYieldEx(YieldEx x)
        {
            base.VisitYieldEx(x);

            if (x.ValueExpr != null)
            {
                var types = TypeRefContext.GetObjectTypes(x.ValueExpr.TypeInfoValue);
                foreach (var tref in types)
                {
                    // Binding with the type's arguments lets template names inside the @yield tag
                    // resolve to concrete types.
                    var clsnode = ClassGraph[tref.QualifiedName].Bind(ClassGraph, TypeRefContext, tref.TypeArguments);
                    var basetypes = ClassGraph.GetBaseTypes(clsnode);

                    //
                    foreach (var t in basetypes)
                    {
                        if (t.TypeInfo is INodeWithDocBlock nodewithphpdoc)
                        {
                            var phpdoc = nodewithphpdoc.DocBlock;

                            var yield_tag = phpdoc?.GetElementOfType<YieldTag>();
                            if (yield_tag != null && yield_tag.TypeName != null)
                            {
                                var mask = TypeRefContext.GetTypeMask(yield_tag.TypeName.AsSpan(), NameUtils.GetNamingContext(phpdoc), t, t);
                                if (!mask.IsVoid)
                                {
                                    x.TypeInfoValue = (ulong)mask;
                                    // The break leaves only the base-type loop; the outer loop
                                    // goes on, so a later yielded object type can overwrite the
                                    // value set here.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            var current_type = (TypeRefMask)x.TypeInfoValue;
            if (current_type.IsVoidOrAnyType)
            {
                var dt = RoutineHelpers.GetRoutineDocType(Routine, Tables, ExpectedRoutineDocType.RoutineDocUse.Return);
                if (dt.TryResolveReturnType(TypeRefContext, out var ret_type) && !ret_type.IsVoidOrAnyType && TypeRefContext.IsObject(ret_type))
                {
                    // Only the yielded value component of the generator signature is used; key,
                    // send and return components are discarded.
                    if (TypeHelpers.ResolveGeneratorSignature(TypeRefContext, ret_type, out _, out _, out var yieldVar, out _))
                    {
                        if (!yieldVar.IsVoidOrAnyType)
                        {
                            x.TypeInfoValue = (ulong)yieldVar;
                        }
                    }
                }
            }
        }

        public override void VisitCFGForeachMoveNextEdge(ForeachMoveNextEdge x)
        {
            // The hook runs before the base visit of the edge, with the enumerated expression and
            // the key and value targets.
            CheckForeach(x.EnumereeEdge.Enumeree, x.KeyVariable, x.ValueVariable);

            base.VisitCFGForeachMoveNextEdge(x);
        }

        #endregion

        #region ICommonErrorSink

        /// <summary>
        /// Each Check* and Report* member in this region is an empty virtual hook called by the
        /// analysis at the point described; a subclass overrides them to report diagnostics. Hooks
        /// taking an ICommonErrorSink must write to that sink, because HandleMethodCall passes a
        /// pooled sink per candidate and counts its entries.
        /// </summary>
        protected virtual void CheckAssert(DirectFcnCall fcn)
        {
        }

        /// <summary>
        /// Called from HandleFunctionCall after HandleCallSignature has already visited and typed
        /// the arguments.
        /// </summary>
        protected virtual void CheckCallSignature(ICommonErrorSink sink, FunctionCallContext callCtx, QualifiedNameRef fncName, IExpression element)
        {
        }

        /// <summary>
        /// Bit i of missingMask marks required parameter i as unsupplied; with three required
        /// parameters and arguments for indexes 0 and 2 the mask is binary 010.
        /// </summary>
        protected virtual void CheckMissingMandatoryParam(ICommonErrorSink sink, ITableFunction function, QualifiedNameRef fncName, ulong missingMask)
        {
        }

        /// <summary>
        /// Called only when no required parameter is missing and every named argument matched a
        /// parameter.
        /// </summary>
        protected virtual void CheckTooManyArgs(ICommonErrorSink sink, FunctionCallContext callCtx, QualifiedNameRef fncName)
        {
        }

        /// <summary>
        /// Called when a named argument matches no parameter and the last parameter is not
        /// variadic.
        /// </summary>
        protected virtual void CheckUnknownNamedParam(ICommonErrorSink sink, ActualParam p)
        {
        }

        /// <summary>
        /// Called when a named argument targets a parameter index already filled by an earlier
        /// argument.
        /// </summary>
        protected virtual void CheckNamedParamOverride(ICommonErrorSink sink, ActualParam p)
        {
        }

        /// <summary>
        /// Called for each positional argument appearing after any named argument in the same call.
        /// </summary>
        protected virtual void CheckPositionalParamAfterNamed(ICommonErrorSink sink, ActualParam p)
        {
        }

        /// <summary>
        /// pIndex is the resolved formal parameter index; for an ArrayAccess write it is called
        /// with index 1, a null expression and the assigned value's type.
        /// </summary>
        protected virtual void CheckParameterUse(ICommonErrorSink sink, FunctionCallContext fncCall, QualifiedName fncName, int pIndex, IExpression actualExpr, TypeRefMask actual, Span actualSpan)
        {
        }

        /// <summary>
        /// HandleEchoStmt only forwards to this hook.
        /// </summary>
        protected virtual void CheckEchoStmt(EchoStmt echo)
        {
        }

        /// <summary>
        /// Receives the index expression after the base has typed it.
        /// </summary>
        protected virtual void CheckArrayIndex(Expression indexExpr)
        {
        }

        /// <summary>
        /// Called only for plain variables, not for property names, with the access kind of the
        /// use.
        /// </summary>
        protected virtual void CheckLocalVarAccess(DirectVarUse varuse, Access access)
        {
        }

        /// <summary>
        /// Called for each variable listed in a closure's use clause after the base has handled it.
        /// </summary>
        protected virtual void CheckUseVar(FormalParam fp)
        {
        }

        protected virtual void CheckInstanceOfEx(InstanceOfEx x)
        {
        }

        protected virtual void CheckAssignment(VarLikeConstructUse lValue, Expression rValue, Operations op)
        {
        }

        /// <summary>
        /// Called for normal array item access only; foreach enumeration reaches HandleArrayItemUse
        /// without this hook.
        /// </summary>
        protected virtual void CheckArrayUse(Expression expr, Access access)
        {

        }

        protected virtual void CheckForeach(Expression enumeree, ForeachVar keyVariable, ForeachVar valueVariable)
        {

        }

        /// <summary>
        /// Used both for spread arguments in calls and for spread items in array literals.
        /// </summary>
        protected virtual void CheckArgumentUnpack(ICommonErrorSink sink, Expression expr)
        {
        }

        /// <summary>
        /// Called for each resolved class node of a new expression, before its constructor is
        /// looked up.
        /// </summary>
        protected virtual void CheckNewEx(ITableType type, Renvilia.PHP.Syntax.Ast.TypeRef typeref)
        {
        }

        /// <summary>
        /// Called when a new expression has a single target class without a constructor, unless
        /// that class is a merged table entry.
        /// </summary>
        protected virtual void CheckNewExWithoutCtor(ITableType type, Renvilia.PHP.Syntax.Ast.TypeRef typeref, CallSignature signature)
        {
        }

        /// <summary>
        /// Called from HandleTypeRef for existing classes whenever the original syntax reference is
        /// known.
        /// </summary>
        protected virtual void CheckTypeUse(ITableType type, Span span, ILangElement typeref)
        {
        }

        /// <summary>
        /// Called when case-sensitive or case-insensitive resolution failed and a function being called is unknown.
        /// </summary>
        protected virtual void CheckUnknownFunctionCall(TranslatedQualifiedName name, TypeRefMask ofType)
        {
        }

        /// <summary>
        /// Warns about the <c>__call</c> magic method being used on *Parameters.ofTypeRef*.
        /// </summary>
        /// <param name="name">The short Qualified Name of the method being called.</param>
        /// <param name="ofType">The class type the method is called on.</param>
        /// <param name="__call">Overload of <c>__call</c> being used.</param>
        protected virtual void CheckMethodCalledViaMagic(NameRef name, TypeRefMask ofType, PhpMemberResolution.ResolvedMember<ITableFunction> __call)
        {
        }

        /// <summary>
        /// Called whenever a type use compiled, but the type is an unknown name (class alias, attribute, etc).
        /// </summary>
        protected virtual void CheckUnknownTypeUse(QualifiedName qname, Span span, Renvilia.PHP.Syntax.Ast.TypeRef tref)
        {
        }

        /// <summary>
        /// Called when a constant def is unknown.
        /// </summary>
        protected virtual void CheckUnknownConstantUse(QualifiedName name, Span span, Renvilia.PHP.Syntax.Ast.TypeRef ofTypeRef)
        {
        }

        /// <summary>
        /// Called with a constant defined in a specific class.
        /// </summary>
        /// <param name="targetType">Type reference the constant is accessed on.</param>
        /// <param name="member">Member of the target type.</param>
        /// <param name="containingClass">Type declaring the member.</param>
        protected virtual void CheckClassConstantUse(Renvilia.PHP.Syntax.Ast.TypeRef targetType, ITableConstant member, ClassRefNode containingClass)
        {
        }

        /// <summary>
        /// Called when the property being compiled is unknown due to any reason.
        /// </summary>
        protected virtual void ReportUnknownPropertyUse(VariableNameRef name, TypeRefMask ofType, bool isStaticAccess, PhpMemberResolution.ResolvedMember<ITableFunction> __get = default, TypeRefMask __get_type = default)
        {
        }

        /// <summary>
        /// Called with a method that is being called.
        /// </summary>
        protected virtual void CheckMethodUse(Renvilia.PHP.Syntax.Name name, Span nameSpan, TypeRefMask ofType, Span ofTypeSpan)
        {
        }

        /// <summary>
        /// Called with a method being called on a specific type.
        /// </summary>
        protected virtual void CheckMethodCall(ICommonErrorSink sink, ITableFunction function, ClassRefNode declaringClass, ClassRefNode calleeType, Renvilia.PHP.Syntax.Ast.TypeRef staticTypeRef, Span nameSpan)
        {
        }

        /// <summary>
        /// Called when a property use is known.
        /// </summary>
        protected virtual void CheckPropertyUse(VariableName name, Span nameSpan, TypeRefMask ofType, Span ofTypeSpan)
        {
        }

        /// <summary>
        /// Called with a property being called on a specific type.
        /// </summary>
        protected virtual void CheckPropertyUse(ITableVar property, QualifiedName declaringClass, Span propertyUseSpan, Access access, bool @static, ClassRefNode ofType)
        {
        }

        /// <summary>
        /// Called when a property has no declaration but a magic accessor exists; __get_type is the
        /// accessor's return type.
        /// </summary>
        protected virtual void CheckGetterSetterPropertyUse(TypeRefMask ofType, VariableNameRef name, bool isStaticAccess, Access access, PhpMemberResolution.ResolvedMember<ITableFunction> __get, TypeRefMask __get_type)
        {
        }

        /// <summary>
        /// Called when a property use is known.
        /// </summary>
        protected virtual void CheckPropertyAssignment(VariableName name, Span nameSpan, TypeRefMask ofType, Span ofTypeSpan, TypeRefMask expectedType, TypeRefMask rValueType, Span rValueSpan)
        {
        }


        protected virtual void CheckIndirectFunctionCallName(Expression fncNameExp)
        {
        }

        protected virtual void CheckIndirectMethodCallName(Expression methodNameExp)
        {
        }

        /// <summary>
        /// Called after the thrown expression has been typed.
        /// </summary>
        protected virtual void CheckThrowExpression(Expression expr)
        {
        }

        /// <summary>
        /// resolved is null when the catch type is not a class name or the class is unknown.
        /// </summary>
        protected virtual void CheckMissusedCatchVariableTypeRef(Renvilia.PHP.Syntax.Ast.TypeRef tref, ClassRefNode resolved)
        {
        }

        /// <summary>
        /// Called before the base computes the result type of +.
        /// </summary>
        protected virtual void CheckPlusOperation(TypeRefMask lValType, Span lValSpan, TypeRefMask rValType, Span rValSpan)
        {
        }

        /// <summary>
        /// Called after the base has handled the concatenation part.
        /// </summary>
        protected virtual void CheckConcatExpression(ConcatEx x, Expression expression)
        {
        }

        /// <summary>
        /// Called only on the final pass, after HandleUnreachableBlocks has set the routine's
        /// no-return flags.
        /// </summary>
        protected virtual void CheckExitPaths(ControlFlowGraph cfg, UnreachableBlockVisitor.State state)
        {
        }

        /// <summary>
        /// Called when the pseudo-constant evaluator returns false for the constant.
        /// </summary>
        protected virtual void CheckPseudoConstWrongContext(PseudoConstUse constant)
        {
        }

        /// <summary>
        /// Reached through HandleExpressionThatCannotBeUsedByRef, for example when a function that
        /// does not return by reference is used by reference.
        /// </summary>
        protected virtual void CheckCannotPassByRef(ICommonErrorSink sink, IExpression expression, Access access)
        {
        }

        /// <summary>
        /// Called when none of a match arm's conditions is assignable from the match value.
        /// </summary>
        protected virtual void CheckUnreachableMatchArm(IMatchArm arm)
        {
        }

        /// <summary>
        /// Called for each unassignable condition, but only in arms listing more than one
        /// condition.
        /// </summary>
        protected virtual void CheckUnreachableCondition(IExpression expr)
        {
        }

        /// <summary>
        /// Called before the base computes the pipe result.
        /// </summary>
        protected virtual void CheckPipeOperation(Expression leftExpr, Expression rightExpr)
        {
        }

        /// <summary>
        /// Perform a reaction to unreachable code blocks.
        /// </summary>
        protected virtual void HandleUnreachableBlocks(UnreachableBlockVisitor.State state)
        {
            // Flags are ORed into the routine's NoReturnsFlagsProperty, so flags set earlier
            // survive.
            if (state.Throws)
            {
                // Mark routine as NoReturnFlags.Throws
                var routineHasThrowFlag = NoReturnsFlagsProperty.GetOrAdd(Routine);
                routineHasThrowFlag.NoReturnFlags |= NoReturnFlags.Throws;
            }

            // Global code never gets an exit flag; methods get NeverReturns and other routines
            // ExitNeverReturns.
            if (state.IsExitUnreachable && !RoutineHelpers.IsGlobal(Routine))
            {
                // Mark routine as NoReturnFlags.Exit
                var routineHasExitFlag = NoReturnsFlagsProperty.GetOrAdd(Routine);
                routineHasExitFlag.NoReturnFlags |= RoutineHelpers.IsMethod(Routine) ? NoReturnFlags.NeverReturns : NoReturnFlags.ExitNeverReturns;
            }
        }

        #endregion

        #region QualifiedName resolution

        /// <summary>
        /// Visits a const access and resolves value.
        /// </summary>
        protected override TypeRefMask HandleGlobalConstant(GlobalConstUse constant)
        {
            // In PHP 7, defines always compared case-sensitive:
            var qname = constant.FullName;
            // Looked up by the exact qualified name first, so case must match.
            var info = _tables.GetConstant(qname.Name.QualifiedName);
            if (info == null)
            {
                // check fallback name
                if (qname.FallbackName.HasValue)
                {
                    // PHP resolves an unqualified constant in a namespace to the namespaced name
                    // first and then the global one, so FOO inside namespace A tries A\FOO before
                    // FOO.
                    info = _tables.GetConstant(qname.FallbackName.Value);
                }
            }

            if (info != null)
            {
                // In case the value is constant, set its value to the object ref
                // Assume its not value type, it is either string or ms constant value.
                if (info.TryGetValue(out var obj))
                {
                    // The known value is stored on the expression, where consumers such as
                    // VisitIncludingEx read it through ExpressionValue.TryGetValue.
                    ExpressionValue.SetValue(constant, obj);
                }

                // The type comes from the constant's table entry in this routine's type context.
                return info.GetType(TypeRefContext, null);
            }
            else
            {
                // An unknown constant is reported by its name as written and typed as any.
                CheckUnknownConstantUse(qname.OriginalName, qname.Span, null);
                return TypeRefMask.AnyType;
            }
        }

        protected override TypeRefMask HandleLocalVarAssignment(DirectVarUse varuse, TypeRefMask valueType, Span valueSpan)
        {
            // Passes straight through to the base implementation.
            return base.HandleLocalVarAssignment(varuse, valueType, valueSpan);
        }

        /// <summary>
        /// Only void, array or null variables are turned into arrays by the base when used as
        /// arrays, as in $x[] = 1; any type and other known types, such as an ArrayAccess object or
        /// a string, are returned unchanged.
        /// </summary>
        protected override TypeRefMask HandleLocalVarEnsureArray(VariableName varname, Span span, TypeRefMask vartype, TypeRefMask expectedElementType)
        {
            if (vartype.IsAnyType)
            {
                return vartype;
            }
            else if (!vartype.IsVoid && !TypeRefContext.IsArray(vartype) && !TypeRefContext.IsNull(vartype))
            {
                return vartype;
            }
            else
            {
                return base.HandleLocalVarEnsureArray(varname, span, vartype, expectedElementType);
            }
        }

        #endregion

        #region Operation visiting

        protected override TypeRefMask HandlePlusOperator(TypeRefMask lValType, Span lValSpan, TypeRefMask rValType, Span rValSpan)
        {
            // The check sees both operand types before the base merges them.
            CheckPlusOperation(lValType, lValSpan, rValType, rValSpan);

            return base.HandlePlusOperator(lValType, lValSpan, rValType, rValSpan);
        }

        protected override void HandleConcatExpression(ConcatEx x, Expression expression)
        {
            base.HandleConcatExpression(x, expression);

            CheckConcatExpression(x, expression);
        }

        #endregion

        #region Variable use handling

        /// <summary>
        /// Types an array item read or write. Known $_SERVER keys come from the server variable
        /// provider; void or any targets give any. Object targets take their element type from the
        /// extension or from ArrayAccess, IteratorAggregate, Traversable or Iterator base types.
        /// Array targets use the base, string targets add string, mixed targets add mixed, and an
        /// uninitialized result becomes any.
        /// </summary>
        protected override TypeRefMask HandleArrayItemUse(Expression varuse, Expression indexExpr, Access access, ArrayAccessKind kind)
        {
            if (kind == ArrayAccessKind.Normal)
            {
                CheckArrayUse(varuse, access);
            }

            // Applies only to a literal string key, e.g. $_SERVER['HTTP_HOST'], when the provider
            // declares a type for that key; the declared type name is parsed in this routine's
            // context.
            if (NameUtils.IsServerVar(varuse))
            {
                if (indexExpr is StringLiteral skey &&
                    TryGetServerVariableProvider(out var server_provider) &&
                    server_provider.TryGetEntryType(skey.Value, out var definedtype))
                {
                    return TypeRefContext.GetTypeMask(definedtype.AsSpan(), null, Routine);
                }
            }

            var targetType = (TypeRefMask)varuse.TypeInfoValue;
            if (targetType.IsVoidOrAnyType)
            {
                return TypeRefMask.AnyType;
            }
            else
            {
                TypeRefMask elementType = default;

                //
                if (TypeRefContext.IsObject(targetType))
                {
                    // class array access
                    elementType = TypeRefMask.AnyType;
                    if (AstUtils.IsLocalVarUse(varuse, out var localvaruse))
                    {
                        // Indexing an object counts as a use of the local variable holding it.
                        State.SetVarUsed(localvaruse.VarName);
                    }

                    foreach (var type in TypeRefContext.GetObjectTypes(targetType))
                    {
                        // Unresolvable classes give a null node and contribute nothing.
                        var node = ResolveClassNode(type);
                        if (node != null)
                        {
                            // The extension may supply an element type for known classes; its
                            // result is marked as a hint because it is not a declared type.
                            if (_extension?.TryGetArrayItemType(TypeRefContext, ClassGraph, Routine, node, indexExpr, ref elementType) ?? false)
                            {
                                // _extension already consumed value
                                elementType.SetIsHint();
                            }
                            else
                            {
                                // watch out for iterators, otherwise any type
                                elementType = TypeRefMask.AnyType;

                                // The first matching ArrayAccess or Iterator base ends the walk,
                                // as does an IteratorAggregate or Traversable with one or two
                                // bound arguments; other bases are skipped.
                                foreach (var bt in ClassGraph.GetBaseTypes(node))
                                {
                                    if (bt.QualifiedName == NameUtils.SpecialNames.ArrayAccess)
                                    {
                                        // use offsetGet
                                        if (access.IsRead)
                                        {
                                            // A read takes the return type of offsetGet; a write
                                            // checks the assigned value against offsetSet's second
                                            // parameter.
                                            if (node.GetMethod(NameUtils.SpecialNames.offsetGet, targetType.IncludesSubclasses, ClassGraph, false) is { HasValue: true } m)
                                            {
                                                elementType = GetReturnType(new FunctionCallContext(Tables, EnvironmentId, m.Member, TypeRefContext, null, node, m.ContainingClass));
                                            }
                                        }
                                        else
                                        {
                                            if (node.GetMethod(NameUtils.SpecialNames.offsetSet, targetType.IncludesSubclasses, ClassGraph, false) is { HasValue: true } m)
                                            {
                                                CheckParameterUse(this, new FunctionCallContext(Tables, EnvironmentId, m.Member, TypeRefContext, null, node, m.ContainingClass), new QualifiedName(NameUtils.SpecialNames.offsetSet), 1, null, access.RValueType, access.RValueSpan);
                                            }
                                        }

                                        break;
                                    }
                                    else if (bt.QualifiedName == NameUtils.SpecialNames.IteratorAggregate && access.IsRead)
                                    {
                                        if (bt is BoundClassRefNode bt_bound)
                                        {
                                            // inside of PHPDoc, there is either this form: "IteratorAggregate<int,string>" or "IteratorAggregate<string>"
                                            if (bt_bound.BoundTypeArguments.Length == 2)
                                            {
                                                elementType = TypeRefContext.AddToContext(bt_bound.TypeRefContext, bt_bound.BoundTypeArguments[1]);
                                                break;
                                            }
                                            else if (bt_bound.BoundTypeArguments.Length == 1)
                                            {
                                                elementType = TypeRefContext.AddToContext(bt_bound.TypeRefContext, bt_bound.BoundTypeArguments[0]);
                                                break;
                                            }
                                        }
                                    }
                                    else if (bt.QualifiedName == NameUtils.SpecialNames.Traversable)
                                    {
                                        if (access.IsRead)
                                        {
                                            if (bt is BoundClassRefNode bt_bound)
                                            {
                                                // inside of PHPDoc, there is either this form: "Traversable<int,string>" or "Traversable<string>"
                                                if (bt_bound.BoundTypeArguments.Length == 2)
                                                {
                                                    elementType = TypeRefContext.AddToContext(bt_bound.TypeRefContext, bt_bound.BoundTypeArguments[1]);
                                                    break;
                                                }
                                                else if (bt_bound.BoundTypeArguments.Length == 1)
                                                {
                                                    elementType = TypeRefContext.AddToContext(bt_bound.TypeRefContext, bt_bound.BoundTypeArguments[0]);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else if (bt.QualifiedName == NameUtils.SpecialNames.Iterator)
                                    {
                                        if (access.IsRead)
                                        {
                                            // For an Iterator, reading an item takes the return
                                            // type of its current() method.
                                            if (node.GetMethod(NameUtils.SpecialNames.current, targetType.IncludesSubclasses, ClassGraph, false) is { HasValue: true } m)
                                            {
                                                elementType = GetReturnType(new FunctionCallContext(Tables, EnvironmentId, m.Member, TypeRefContext, null, node, m.ContainingClass));
                                            }
                                        }

                                        break;
                                    }
                                }
                            }

                            //
                            if (targetType.IsHint || targetType.IncludesSubclasses)
                            {
                                // A target that is only hinted or may be a subclass makes the
                                // element type uncertain, so it is marked as a hint.
                                elementType.SetIsHint();
                            }
                        }
                    }
                }

                //
                TypeRefMask r1 = default;
                // Array parts of the target use the base element type; r1 stays 0 otherwise.
                if (TypeRefContext.IsArray(targetType))
                {
                    r1 = base.HandleArrayItemUse(varuse, indexExpr, access, kind);
                }

                // indiraced char in a string
                if (TypeRefContext.IsString(targetType))
                {
                    // Indexing a string yields a single-character string, so string is merged in.
                    r1 = TypeRefContext.MergeMixedAware(r1, TypeRefContext.GetStringTypeMask());
                }

                //
                var ret = TypeRefContext.MergeMixedAware(r1, elementType);

                // A mixed target may hold anything indexable, so mixed is added to the result.
                if (IsMixed(targetType))
                {
                    ret |= TypeRefContext.GetTypeMask(TypeRefContext.MixedTypeRef);
                }

                //
                return ret.IsUninitialized ? TypeRefMask.AnyType : ret;
            }
        }

        /// <summary>
        /// Types a catch variable from its declared types. A named class contributes its own mask
        /// and, when it is unknown or not derived from Throwable or Exception, is reported and
        /// Throwable is added. Union catches are handled member by member and merged; any other
        /// form is reported and gets Throwable added.
        /// </summary>
        protected override TypeRefMask HandleCatchVariableTypeRef(Renvilia.PHP.Syntax.Ast.TypeRef tref)
        {
            if (tref is INamedTypeRef classref1)
            {
                var qname = new ClassTypeRef(classref1.ClassName);

                var result = TypeRefContext.GetTypeMask(qname);

                // HandleTypeRef also reports an unknown class before the checks below run.
                var resolved = HandleTypeRef(ResolveClassNode(classref1.ClassName), null, tref.Span, tref);
                if (resolved == null || !resolved.Exists || /*must be inherited from Throwable or Exception*/
                    (!ClassGraph.IsAssignableFrom(NameUtils.SpecialNames.Throwable, resolved) && !ClassGraph.IsAssignableFrom(NameUtils.SpecialNames.Exception, resolved)))
                {
                    CheckMissusedCatchVariableTypeRef(tref, resolved);

                    result |= TypeRefContext.GetTypeMask(NameUtils.SpecialNames.Throwable, TypeContextExtensions.EmptyTypeContext);
                }

                return result;
            }
            else if (tref is MultipleTypeRef multiple)
            {
                // recursive
                TypeRefMask ret = default;
                // Example: catch (A|B $e) yields the union of the masks for A and B, each checked
                // separately.
                foreach (var t in multiple.MultipleTypes)
                {
                    ret |= HandleCatchVariableTypeRef(t);
                }

                return ret;
            }
            else
            {
                // we do not care about these cases -> just report a warning:
                CheckMissusedCatchVariableTypeRef(tref, null);

                var tmask = TypeRefContext.GetTypeMask(tref, Routine);

                // other forms do not make sense, let's return Throwable in all cases
                return tmask | TypeRefContext.GetTypeMask(NameUtils.SpecialNames.Throwable, TypeContextExtensions.EmptyTypeContext);
            }
        }

        protected override TypeRefMask HandleForeachEnumeree(Expression varuse)
        {
            // Foreach element types reuse the array item rules with no index, read access and the
            // Foreach kind, which skips CheckArrayUse.
            return HandleArrayItemUse(varuse, null, Access.Read, ArrayAccessKind.Foreach);
        }

        protected override void HandleArrayIndex(IExpression indexExpr)
        {
            base.HandleArrayIndex(indexExpr);

            // The check runs after the base has typed the index.
            CheckArrayIndex((Expression)indexExpr);
        }

        protected override TypeRefMask HandleArrayItem(ArrayItem item)
        {
            var result = base.HandleArrayItem(item);

            // Spread items, as in [...$a], are passed to the same unpack check as spread call
            // arguments.
            if (item.IsSpreadItem)
            {
                CheckArgumentUnpack(this, item.Value);
            }

            return result;
        }

        protected override void HandlePseudoConstUse(PseudoConstUse constant)
        {
            // determine the expression type of the constant, returns boolean if it is a variable
            if (!PseudoConstEvaluator.HandlePseudoConstUse(constant, TypeRefContext, Routine))
            {
                CheckPseudoConstWrongContext(constant);
            }
        }

        protected override void HandlePseudoClassConstUse(PseudoClassConstUse constant)
        {
            // An unknown class in X::class or similar is reported before the constant is typed.
            if (constant.TargetType is INamedTypeRef indirect_tref)
            {
                var target = ClassGraph[indirect_tref.ClassName];
                if (!target.Exists)
                {
                    CheckUnknownTypeUse(indirect_tref.ClassName, indirect_tref.Span, constant.TargetType);
                }
            }

            switch (constant.Type)
            {
                // X::class is always a string, and for a named class its text is stored as the
                // constant value.
                case PseudoClassConstUse.Types.Class:
                    //
                    constant.TypeInfoValue = (ulong)(TypeRefContext.GetStringTypeMask());

                    //
                    if (constant.TargetType is INamedTypeRef tref)
                    {
                        ExpressionValue.SetValue(constant, tref.ClassName.ToString());
                    }
                    break;
                default:
                    // Other pseudo class constants are typed as any.
                    constant.TypeInfoValue = (ulong)TypeRefMask.AnyType;
                    break;
            }
        }

        protected override void HandleExpressionThatCannotBeUsedByRef(ICommonErrorSink sink, IExpression expression, Access access)
        {
            // Forwards to CheckCannotPassByRef with the sink of the current call.
            CheckCannotPassByRef(sink, expression, access);
        }

        #endregion

        #region Class Constant Resolution

        /// <summary>
        /// Resolves a member over each class in ofType, or over the named static type when ofType
        /// is any. resolveMember returns null when it yields no type; non-null values are merged
        /// and counted. With at least one value the merged type is returned, hinted if ofType is
        /// hinted. Otherwise checkMemberNotFound runs when some class resolved,
        /// evaluateUnknownMember runs when given, and the result is any type.
        /// </summary>
        private TypeRefMask HandleMemberUseInternal(
            in TypeRefMask ofType, Span ofTypeSpan, Renvilia.PHP.Syntax.Ast.TypeRef staticTypeRef,
            Func<ClassRefNode, TypeRefMask?> resolveMember,
            Action evaluateUnknownMember,
            Action checkMemberNotFound)
        {
            bool resolved_at_least_one = false;
            int resolved_results = 0;
            TypeRefMask resolved_type = 0;
            // Any type with a named class reference, as in Foo::member, means the syntax names
            // exactly one class to resolve.
            if (ofType.IsAnyType && staticTypeRef is INamedTypeRef staticTypeNamed)
            {
                // specific context:
                var node = HandleTypeRef(ResolveClassNode(staticTypeNamed.ClassName), null, staticTypeRef.Span, staticTypeRef);
                if (node != null)
                {
                    var resolved = resolveMember(node);
                    if (resolved.HasValue)
                    {
                        resolved_type = TypeRefContext.MergeMixedAware(resolved_type, resolved.Value);
                        resolved_results++;
                    }
                    resolved_at_least_one = true;
                }
            }
            else
            {
                foreach (var tref in TypeRefContext.GetTypes(ofType))
                {
                    var node = HandleTypeRef(ResolveClassNode(tref), tref, ofTypeSpan, staticTypeRef);
                    if (node != null)
                    {
                        var resolved = resolveMember(node);
                        if (resolved.HasValue)
                        {
                            resolved_type = TypeRefContext.MergeMixedAware(resolved_type, resolved.Value);
                            resolved_results++;
                        }
                        resolved_at_least_one = true;
                    }
                }
            }

            // A hinted receiver makes the member type a hint as well.
            if (resolved_results != 0)
            {
                //
                if (ofType.IsHint)
                {
                    resolved_type = resolved_type.WithHintFlag;
                }

                return resolved_type;
            }
            else if (resolved_at_least_one && checkMemberNotFound != null)
            {
                checkMemberNotFound();
            }

            // Runs whenever no member yielded a type, including when classes were found;
            // HandleNewEx uses it to visit arguments when no constructor was analysed.
            if (evaluateUnknownMember != null)
            {
                evaluateUnknownMember();
            }

            return TypeRefMask.AnyType;
        }

        #endregion

        #region Calls

        /// <summary>
        /// Called for an argument, the actual param or byref undecides the behaviour.
        /// </summary>
        public sealed override void VisitActualParam(ActualParam p)
        {
            if (p.Expression != null)
            {
                p.Expression.VisitMe(this);

                // Argument unpacking is checked only after the expression has been visited and
                // typed.
                if (p.IsUnpack)
                {
                    CheckArgumentUnpack(this, p.Expression);
                }
            }
        }

        /// <summary>
        /// Resolves the actual param expression of the given index and assigns a new type to the variable, according to a new value.
        /// </summary>
        private void HandleParamByRef(FunctionCallContext fncCall, ActualParam p, int pindex)
        {
            //
            VisitWithAccess(p.Expression, Access.ReadByRef);

            // Blended type: the current variable type in table blended with the expected var type (depends on which type is most acceptable)

            if (AstUtils.IsLocalVarUse(p.Expression, out var var))
            {
                HandleParamByRef(fncCall.Function.GetExpectedParamType(TypeRefContext, pindex, fncCall), p);
            }
        }
        private void HandleParamByRef(TypeRefMask expected, ActualParam p)
        {
            if (AstUtils.IsLocalVarUse(p.Expression, out var var))
            {
                //
                var varindex = State.Common.GetVarIndex(var.VarName); // variable index
                // A by-ref argument may be changed by the callee, so its known constant value is
                // dropped.
                State.RemoveVarValue(varindex);

                //
                var vartype = State.GetVarType(varindex);    // current variable type
                // Expected any type only fills an undefined variable; a variable with a known type
                // keeps it. An expected void changes nothing.
                if (expected.IsAnyType)
                {
                    if (vartype.IsVoid)  // vartype can be veedef initially, if so, set expected 
                    {
                        State.SetVarInternal(varindex, expected);
                    }
                }
                else if (!expected.IsVoid)
                {
                    TypeRefMask blended;

                    if (!vartype.IsVoidOrAnyType)
                    {
                        // When the parameter expects an array and the variable already has a known
                        // element type, only its array types are kept; otherwise its types and the
                        // expected ones are united.
                        if (TypeRefContext.IsArray(expected) && !TypeRefContext.GetElementType(vartype).IsVoidOrAnyType)
                        {
                            blended = TypeRefContext.GetArraysFromMask(vartype);
                        }
                        else
                        {
                            blended = vartype | expected;
                        }
                    }
                    else
                    {
                        // Example: an undefined $m passed to a parameter expecting array becomes
                        // array.
                        blended = expected;
                    }

                    //
                    State.SetVarInternal(varindex, blended);
                }
            }
        }

        /// <summary>
        /// Returns early for parameters accepting any type. Otherwise the assignability result is
        /// discarded; the call is made so that fncCall.TypeRefBinding picks up template bindings
        /// from this argument. Indexes outside the argument list pass a null expression.
        /// </summary>
        private void HandleParamByValue(ICommonErrorSink sink, FunctionCallContext fncCall, int pindex, in TypeRefMask argTypeMask)
        {
            var expected = fncCall.Function.GetExpectedParamType(TypeRefContext, pindex, fncCall);
            if (expected.IsAnyType)
            {
                return;
            }

            //
            var argexpr = (pindex >= 0 && pindex < fncCall.Parameters.Length) ? fncCall.Parameters[pindex].Expression : null;

            TypeRefHelpers.IsAssignableFrom(TypeRefContext, expected, argTypeMask, argexpr, ClassGraph, ref fncCall.TypeRefBinding);
        }

        /// <summary>
        /// Visits every argument of a call and maps it to a formal parameter. By-ref arguments
        /// blend into variable types, lambdas are deferred and typed against their expected
        /// callable type, and other arguments are typed and checked. Missing and extra argument
        /// checks run at the end only when every named argument matched.
        /// </summary>
        internal void HandleCallSignature(ICommonErrorSink sink, FunctionCallContext fncCall, QualifiedNameRef fncName)
        {
            if (fncCall.IsCallableConvert)
            {
                // A first-class callable conversion such as f(...) has no real arguments to
                // analyse.
                return;
            }

            bool unordered = false;
            bool missingparam = false;
            // One bit per formal parameter index that received an argument.
            BitMaskUlong visited = default;

            //
            var fnc = fncCall.Function;
            var par = fncCall.Parameters;
            // Indexed by argument position, not formal index; the formal index is worked out again
            // when the lambda is visited.
            BitMaskUlong deferred_lambdas = default;  // un-typed lambdas to evaluate with specific type later on

            // visit parameters:
            for (int i = 0; i < par.Length; i++)
            {
                var p = par[i];

                if (p.Expression != null)
                {
                    // real param index: (for :named arguments the order may be mixed, for packs, sequentially after the last known)
                    int pindex = i;

                    if (p.IsNamedArgument)
                    {
                        unordered = true;
                        //
                        if (!fnc.TryGetParamByName(p.Name.Value.Name.Value, out pindex))
                        {
                            // An unknown name lands in a trailing variadic parameter when there is
                            // one.
                            if (fnc.IsParamVariadic(fnc.ParamsCount - 1))
                            {
                                pindex = fnc.ParamsCount - 1;
                            }
                            else
                            {
                                pindex = -1;
                                missingparam = true;

                                // missing associated param
                                CheckUnknownNamedParam(sink, p);
                            }
                        }
                        else if (visited[pindex])
                        {
                            // overriden
                            CheckNamedParamOverride(sink, p);
                        }
                    }
                    else
                    {
                        // must be before named ones
                        if (unordered)
                        {
                            CheckPositionalParamAfterNamed(sink, p);
                        }
                    }

                    //
                    visited.Set(pindex);

                    // Lambdas are deferred so that template bindings gathered from the other
                    // arguments by HandleParamByValue exist when the lambda's expected type is
                    // computed.
                    if (IsParamByRef(fncCall, fncName, p, pindex))
                    {
                        HandleParamByRef(fncCall, p, pindex);
                    }
                    else if (p.Expression is LambdaFunctionExpr)
                    {
                        deferred_lambdas.Set(i);
                    }
                    else
                    {
                        p.Expression.VisitMe(this);

                        if (p.IsUnpack)
                        {
                            // evaluate next params
                            visited.SetBits(64);

                            //
                            CheckArgumentUnpack(sink, p.Expression);
                        }
                        else if (pindex >= 0)
                        {
                            HandleParamByValue(sink, fncCall, pindex, p.Expression.TypeInfoValue);
                            CheckParameterUse(sink, fncCall, fncName, pindex, p.Expression, p.Expression.TypeInfoValue, p.Expression.Span);
                        }
                    }
                }
            }

            //
            foreach (var deferred_param_index in deferred_lambdas)
            {
                // Each index set in the mask is an argument position; the bound and lambda checks
                // guard the lookup.
                if (deferred_param_index < par.Length)
                {
                    // deferred lambdas:
                    if (par[deferred_param_index].Expression is LambdaFunctionExpr deferred_lambda)
                    {
                        var p = par[deferred_param_index];

                        int pindex = deferred_param_index;
                        // A named lambda argument maps to its formal parameter when the name is
                        // known; otherwise its position is used.
                        if (p.IsNamedArgument && fnc.TryGetParamByName(p.Name.Value.Name.Value, out var name_index))
                        {
                            pindex = name_index;
                        }

                        TypeRefMask expected = fncCall.Function.GetExpectedParamType(TypeRefContext, pindex, fncCall);

                        // resolve expected callable signature from builtin functions:
                        _extension?.TryGetExpectedLambdaType(TypeRefContext, fncCall, pindex, ref expected);

                        //
                        VisitLambdaFunctionExpr(deferred_lambda, expected);

                        // The lambda's own type is then checked like any other by-value argument.
                        HandleParamByValue(sink, fncCall, pindex, deferred_lambda.TypeInfoValue);
                        CheckParameterUse(sink, fncCall, fncName, pindex, deferred_lambda, deferred_lambda.TypeInfoValue, deferred_lambda.Span);
                    }
                }
            }

            //
            if (!missingparam)
            {
                // Example: RequiredParamsCount 3 gives binary 111; with indexes 0 and 2 visited
                // the inverted mask leaves binary 010, so parameter 1 is reported missing.
                ulong missing_param_mask = ((1UL << fnc.RequiredParamsCount) - 1) & visited.Inv;
                if (missing_param_mask != 0)
                {
                    // do we just lack the remaining parameters?
                    CheckMissingMandatoryParam(sink, fnc, fncName, missing_param_mask);
                }
                else
                {
                    // do we have too many remaining parameters?
                    CheckTooManyArgs(sink, fncCall, fncName);
                }

                HandleDefaultParams(sink, fncCall, visited.Inv);
            }
        }

        private void HandleDefaultParams(ICommonErrorSink sink, FunctionCallContext fncCtx, ulong indexMask)
        {
            if (fncCtx.Function is INodeWithElement nodewithelem &&
                nodewithelem.Element is MethodDecl methoddecl)
            {
                var formalparams = methoddecl.Signature.FormalParams;
                if (formalparams != null)
                {
                    // default value mask
                    long mask = ((1L << formalparams.Length) - 1) & (long)indexMask;
                }
            }
        }

        /// <summary>
        /// Type check, convert, analyse etc.
        /// </summary>
        private TypeRefMask HandleFunctionCall(ICommonErrorSink sink, PhpMemberResolution.ResolvedMember<ITableFunction> info, QualifiedNameRef fncName, IExpression element, CallSignature callsignature, bool isConstructor = false, ConditionBranch branch = ConditionBranch.AnyResult, Access access = default)
        {
            // prepare context:
            var callCtx = new FunctionCallContext(Tables, EnvironmentId, info.Member, TypeRefContext, callsignature.Parameters, info.CallingClass, info.DeclaringClass) { IsCallableConvert = callsignature.IsCallableConvert };

            // parameters:
            HandleCallSignature(sink, callCtx, fncName);

            // this handles and verifies parameters again
            // we check the signature manually first
            CheckCallSignature(sink, callCtx, fncName, element);

            //
            TypeRefMask type = TypeRefMask.AnyType;

            // A constructor call evaluates to the type of the class being instantiated, not to the
            // constructor's return type.
            if (isConstructor)
            {
                type = info.CallingClass.GetTypeRefMask(TypeRefContext, callCtx);
            }
            else
            {
                // Marks unreachable state: the following code is unreachable after a call completion of a NoReturnFlags.Exit.   
                var flags = info.Member.NoReturnFlags;
                // A callee flagged as exiting, or a function named abort, ends the flow; the edge
                // is rerouted to the throw target only when the call is itself the statement, not
                // part of an expression like $cond || die().
                if (((flags & NoReturnFlags.Exit) != 0) || fncName.QualifiedName.Name.Equals("abort"))
                {
                    // Resolve possible expression: $cond || die();
                    if (element.ContainingElement is IExpressionStatement)
                    {
                        TryChangeEdgeFromCurrentStatement(ThrowTarget);
                        type = 0;
                    }
                }

                //
                type = GetReturnType(callCtx);

                // special handling
                if (!callsignature.IsCallableConvert)
                {
                    // The extension may adjust the result for particular functions, given the
                    // current state and call signature.
                    _extension?.TryAnalyseFunction(State, ClassGraph, this.Routine, info.CallingClass, info.Member.QualifiedName, callsignature, ref type);
                }

                //
                if (access.IsEnsureRef)
                {
                    if (!info.Member.ReturnsByRef)
                    {
                        // not useable anymore:
                        HandleExpressionThatCannotBeUsedByRef(sink, element, access);
                    }
                }

                //
                if (info.Member is IFlowThroughBehavior flowThroughFunc)
                {
                    if (!callsignature.IsCallableConvert)
                    {
                        // returned assertions here
                        var assertions = Renvilia.PHP.DocComments.ObjectPool.ListPool<PostFlowAssertion>.Allocate();

                        if (flowThroughFunc.PostFlow(Routine, State, callCtx, assertions))
                        {
                            if (assertions.Count != 0)
                            {
                                ApplyPostFlowAssertions(callCtx, assertions, branch, element);
                            }
                        }

                        Renvilia.PHP.DocComments.ObjectPool.ListPool<PostFlowAssertion>.Free(assertions);
                    }
                }
            }

            if (!callsignature.IsCallableConvert)
            {
                return type;
            }
            else
            {
                // For a callable conversion the result is a callable type built from the function
                // and its return type, not the return type itself.
                return HandleCallableConvert(callCtx, type);
            }
        }

        /// <summary>
        /// Applies a callee's post-flow assertions to the current state. Conditional assertions are
        /// skipped when the call's result is not branched on; when the branch disagrees with the
        /// condition the assertion is inverted and marked as changing to the new type. Targets are
        /// a local variable, a call-site argument resolved by parameter name, or the receiver when
        /// the name refers to this.
        /// </summary>
        void ApplyPostFlowAssertions(FunctionCallContext callCtx, List<PostFlowAssertion> assertions, ConditionBranch branch, ILangElement element)
        {
            for (int i = 0; i < assertions.Count; i++)
            {
                var assertion = assertions[i];
                bool isAffirmation = !assertion.IsNegation;
                bool assertingChangingTypeToNew = false;

                if (assertion.Condition != PostFlowAssertion.NewTypeCondition.Always)
                {
                    if (branch == ConditionBranch.AnyResult)
                    {
                        continue;   // assertion must't hold unless post flow usage conditions are respected by caller
                    }
                    else
                    {
                        // Example: an IfTrue assertion seen on the false branch flips
                        // isAffirmation and sets assertingChangingTypeToNew.
                        if ((assertion.Condition == PostFlowAssertion.NewTypeCondition.IfTrue) != (branch == ConditionBranch.ToTrue))
                        {
                            // flip the condition
                            isAffirmation = !isAffirmation;
                            assertingChangingTypeToNew = true;
                        }
                    }
                }

                var newType = assertion.NewType;
                if (assertion.LocalVariable.Value != null)
                {
                    // A local variable target is only ever set, never narrowed, and only when the
                    // assertion is affirmed.
                    if (isAffirmation)
                    {
                        State.SetVar(assertion.LocalVariable, newType);
                    }
                }
                else if (assertion.CallSiteParameterName.Value != null)
                {
                    if (callCtx.Function.TryGetParamByName(assertion.CallSiteParameterName.Value, out var pindex))
                    {
                        var pexp = SyntaxFacts.GetParamExpr(callCtx.Parameters, pindex, assertion.CallSiteParameterName.Value);
                        if (pexp != null)
                        {
                            if (isAffirmation)
                            {
                                if (!assertingChangingTypeToNew)
                                {
                                    // Without inversion only an argument expression whose
                                    // operation is AssignRef gets the new type.
                                    if (pexp is VarLikeConstructUse vlcu && vlcu.Operation == Operations.AssignRef)
                                    {
                                        // $param = SomeObject::createNew(...)
                                        State.SetExpressionType(pexp, newType);
                                    }
                                }
                                else
                                {
                                    // Removes types from newType => make it the previous type
                                    if (State.Common.IsLocalVar(pexp, out var localVarIndex))
                                    {
                                        // get previous type
                                        var previousType = State.GetVarType(localVarIndex);
                                        if (!previousType.IsVoidOrAnyType)
                                        {
                                            // Keeps the old types also named in the assertion,
                                            // then adds its object and array types; previous
                                            // string|null with new type string|Foo becomes
                                            // string|Foo, and an empty result leaves the variable
                                            // unchanged.
                                            var interSection = previousType & newType;

                                            // Build newType from remaining previous types
                                            var arrayOrObjects = TypeRefContext.GetTypes(newType & ~interSection).GetEnumerator();
                                            while (arrayOrObjects.MoveNext())
                                            {
                                                if (arrayOrObjects.Current.TypeCode is PhpDataType.Object or PhpDataType.Array)
                                                {
                                                    interSection |= arrayOrObjects.CurrentMask;
                                                }
                                            }

                                            //
                                            if (interSection != 0)
                                            {
                                                State.SetVarInternal(localVarIndex, interSection);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Removes types from newType => make it the previous type
                                if (State.Common.IsLocalVar(pexp, out var localVarIndex))
                                {
                                    // get previous type
                                    var previousType = State.GetVarType(localVarIndex);
                                    // A non-inverted negation removes the asserted types: previous
                                    // Foo|null asserted not null becomes Foo. Inverted negations
                                    // change nothing here.
                                    if (!previousType.IsVoidOrAnyType && !assertingChangingTypeToNew)
                                    {
                                        // Removes assertions type from previous types
                                        State.SetVarInternal(localVarIndex, previousType & ~assertion.NewType);
                                    }
                                }
                            }
                        }
                    }
                    else if (assertion.CallSiteParameterName == VariableName.ThisVariableName)
                    {
                        // A static call has no receiver object, so a this-targeted assertion
                        // applies only to instance calls.
                        bool isStaticCall = element is StaticMtdCall;
                        if (!isStaticCall)
                        {
                            // $instanceObject->isSpecific(...)
                            if (element is VarLikeConstructUse vlcu && vlcu.IsMemberOf != null && vlcu.IsMemberOf.Operation == Operations.AssignRef)
                            {
                                // $instanceObject = $instanceObject->getNewElement()
                                if (isAffirmation)
                                {
                                    State.SetExpressionType(vlcu.IsMemberOf, newType);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A callable conversion of a function with no parameters and an unknown return type gets
        /// the default callable type; otherwise a lambda type is built from the function's
        /// signature and return type.
        /// </summary>
        TypeRefMask HandleCallableConvert(FunctionCallContext callCtx, in TypeRefMask returns)
        {
            if (returns.IsAnyType && callCtx.Function.ParamsCount == 0)
            {
                return DefaultCallableConvertType();
            }
            else
            {
                return TypeRefContext.GetTypeMask(LambdaTypeRef.CreateCallableConvert(TypeRefContext, returns, callCtx.Function, callCtx));
            }
        }

        /// <summary>
        /// Resolves and analyses a method call. Every candidate method is evaluated against a
        /// pooled error sink; results of candidates producing no errors are merged, and if all
        /// produced errors their results are merged and their errors copied to this sink. With no
        /// candidates the magic or unknown-method hook runs, arguments are visited and the
        /// extension gets a chance before any type is returned.
        /// </summary>
        private TypeRefMask HandleMethodCall(Renvilia.PHP.Syntax.Name name, Span nameSpan, TypeRefMask ofType, Span ofTypeSpan, Renvilia.PHP.Syntax.Ast.TypeRef staticTypeRef, FunctionCall element, ConditionBranch branch, Access access)
        {
            // check type is defined
            CheckMethodUse(name, nameSpan, ofType, ofTypeSpan);

            //
            using (var resolved_methods_scope = Renvilia.PHP.DocComments.ObjectPool.ListPool<PhpMemberResolution.ResolvedMember<ITableFunction>>.Scoped(out var resolved_methods))
            {
                var resolveResult = PhpMemberResolution.ResolveMethodCall(Routine, ClassGraph, TypeRefContext, resolved_methods, ofType, staticTypeRef, name, element.CallSignature);

                // found methods
                TypeRefMask resultType = 0;

                if (resolved_methods.Count != 0)
                {
                    // when there are multiple methods per class (mixins),we have to disambiguate
                    // allow only methods with same signature compiled
                    // evaluate all; those with errors are ignored
                    var errorSink = Renvilia.PHP.ControlFlow.Analysis.Helpers.CommonErrorSinkPool.s_pool.Allocate();
                    TypeRefMask resultTypeForErrors = 0;
                    bool anyWithoutErrors = false;

                    for (int i = 0; i < resolved_methods.Count; i++)
                    {
                        var r = resolved_methods[i];
                        // The sink count before each candidate tells whether that candidate added
                        // errors.
                        int howManyErrorsSelfStart = errorSink.Count;

                        // check method visibility
                        CheckMethodCall(errorSink, r.Member, r.DeclaringClass, r.CallingClass, staticTypeRef, nameSpan);

                        //
                        var functionResultType = HandleFunctionCall(errorSink, r, new QualifiedNameRef(nameSpan, name, Name.EmptyNames), element, element.CallSignature, false, branch, access);

                        // merge all result 
                        if (howManyErrorsSelfStart == errorSink.Count)
                        {
                            anyWithoutErrors = true;
                            resultType = TypeRefContext.MergeMixedAware(resultType, functionResultType);
                        }
                        else
                        {
                            resultTypeForErrors = TypeRefContext.MergeMixedAware(resultTypeForErrors, functionResultType);
                        }
                    }

                    // Errors are surfaced only when no candidate fits, so a call valid for one
                    // mixin candidate is not reported for the others.
                    if (!anyWithoutErrors)
                    {
                        resultType = resultTypeForErrors;

                        // none withou error, at least report any error
                        errorSink.CopyTo(this);
                    }

                    //
                    Renvilia.PHP.ControlFlow.Analysis.Helpers.CommonErrorSinkPool.s_pool.Free(errorSink);

                    return resultType;
                }

                // explicit compilation of __call
                if (resolveResult.MagicAccessor.HasValue)
                {
                    CheckMethodCalledViaMagic(new NameRef(nameSpan, name), ofType, resolveResult.MagicAccessor);
                }
                else if (resolveResult.ClassFound)
                {
                    CheckUnknownFunctionCall(new TranslatedQualifiedName(new QualifiedName(name), nameSpan), ofType);
                }

                if (element.CallSignature.IsCallableConvert)
                {
                    return DefaultCallableConvertType();
                }

                //
                VisitCallSignature(element.CallSignature);

                // The first object type for which the extension produces an initialized result
                // decides the type.
                if (_extension != null)
                {
                    foreach (var type in TypeRefContext.GetObjectTypes(ofType))
                    {
                        var node = ResolveClassNode(type);
                        if (_extension.TryAnalyseFunction(State, ClassGraph, Routine, node, new QualifiedName(name), element.CallSignature, ref resultType))
                        {
                            if (!resultType.IsUninitialized)
                            {
                                return resultType;
                            }
                        }
                    }
                }

                return TypeRefMask.AnyType;
            }
        }

        /// <summary>
        /// Resolve function call and analyse it's parameters.
        /// </summary>
        private TypeRefMask HandleFunctionCall(TranslatedQualifiedName name, Span span, DirectFcnCall fcn, ConditionBranch branch, Access access)
        {
            // special handling of non-function calls
            if (AstUtils.IsAssert(fcn) && !fcn.CallSignature.IsCallableConvert)
            {
                // An assert call whose result is not converted to a callable is handled as a
                // condition rather than as a function call.
                return HandleAssert(fcn);
            }

            //
            var info = PhpMemberResolution.GetFunction(_tables, _tablesWithUndefinedSymbols, name, out var defNamespace);
            // defNamespace false raises the unknown-function hook, with ofType 0, independently of
            // whether info was found.
            if (!defNamespace)
            {
                CheckUnknownFunctionCall(name, 0);
            }

            //
            if (info != null)
            {
                var qname = new QualifiedNameRef(name.Span, info.QualifiedName);

                // Intrinsic handling applies only to unqualified names; when it handles the call
                // it has already set the call's type, which is returned.
                if (qname.QualifiedName.IsSimpleName && !fcn.CallSignature.IsCallableConvert)
                {
                    // specific handling for particular functions:
                    if (IntrinsicFcnEvaluator.HandleFunction(this, fcn, qname, info, branch))
                    {
                        // some special cases for functions in the context (isset, empty, array_key_exists)
                        return fcn.TypeInfoValue;
                    }
                }

                // with multiple overloads (defined by :callsignature) take the one matching arguments
                info = SelectAppliableOverload(info, fcn.CallSignature);

                // typemask
                return HandleFunctionCall(this, new PhpMemberResolution.ResolvedMember<ITableFunction>(info), qname, fcn, fcn.CallSignature, false, branch, access);
            }
            else
            {
                // Outside the context (pre compile) visit the sub-nodes of the call
                if (fcn.CallSignature.IsCallableConvert)
                {
                    return DefaultCallableConvertType();
                }
                else
                {
                    VisitCallSignature(fcn.CallSignature);
                }

                return TypeRefMask.AnyType;
            }
        }

        protected override TypeRefMask HandleFunctionCall(DirectFcnCall fcn, ConditionBranch branch, Access access)
        {
            // method
            if (fcn.IsMemberOf != null)
            {
                // A type already stored for this node in the state is reused; only the arguments
                // are visited again.
                if (State.TryGetExpressionType(fcn, out var existingType))
                {
                    // Already transformed typeMask
                    VisitCallSignature(fcn.CallSignature);
                    return existingType;
                }

                //  
                return HandleMethodCall(
                    fcn.FullName.Name.QualifiedName.Name, fcn.NameSpan,
                    MemberOfTypeRefMask(fcn.IsMemberOf), fcn.IsMemberOf.Span,
                    null, fcn, branch, access);
            }
            else
            {
                return HandleFunctionCall(fcn.FullName, fcn.NameSpan, fcn, branch, access);
            }
        }

        protected override TypeRefMask HandleFunctionCall(DirectStMtdCall fcn, ConditionBranch branch, Access access)
        {
            if (State.TryGetExpressionType(fcn, out var existingType))
            {
                VisitCallSignature(fcn.CallSignature);
                return existingType;
            }
            else
            {
                // check the target type
                CheckTypeRef(fcn.TargetType);

                // A named class such as A::m() refers to exactly that class, so subclasses are
                // removed from the mask.
                var ofType = TypeRefContext
                    .AsObjectTypeMask(fcn.TargetType, Routine, ClassGraph)
                    .WithoutSubClasses;

                return HandleMethodCall(
                    fcn.MethodName.Name, fcn.MethodName.Span,
                    ofType, fcn.TargetType.Span,
                    fcn.TargetType,
                    fcn, branch, access);
            }
        }

        /// <summary>
        /// Calls through a value, as in $f(...). Callable types give their lambda return type, or
        /// the callable itself for a conversion, and have arguments checked against their
        /// signature; other object types use their __invoke method. Uncertain callee types make the
        /// result a hint; nothing resolved, or a dynamic method name, gives any type.
        /// </summary>
        protected override TypeRefMask HandleIndirectFunctionCall(IndirectFcnCall fcn)
        {
            if (fcn.IsMemberOf == null)
            {
                CheckIndirectFunctionCallName(fcn.NameExpr);

                // The name expression's type was computed before this override runs.
                var types = (TypeRefMask)fcn.NameExpr.TypeInfoValue;
                if (!types.IsVoidOrAnyType)
                {
                    TypeRefMask resolvedResultType = 0;
                    bool anyResolved = false;

                    // Resolve possible class types associated with the expression's TypeRefMask
                    if (TypeRefContext.IsObject(types))
                    {
                        foreach (var type in TypeRefContext.GetObjectTypes(types))
                        {
                            if (type is ICallableTypeRef callableTypeRef)
                            {
                                anyResolved = true;
                                if (fcn.CallSignature.IsCallableConvert)
                                {
                                    resolvedResultType |= TypeRefContext.GetTypeMask(callableTypeRef);
                                }
                                else
                                {
                                    resolvedResultType |= callableTypeRef.LambdaReturnType;
                                    HandleCallSignature(
                                        this,
                                        new FunctionCallContext(Tables, EnvironmentId, callableTypeRef, TypeRefContext, fcn.CallSignature.Parameters),
                                        new QualifiedNameRef(fcn.NameSpan, QualifiedName.Callable));
                                }
                            }
                            else
                            {
                                if (ResolveMethod(type, NameUtils.SpecialNames.__invoke, types.IncludesSubclasses, false, out var invokeMethod, out var declaringClass))
                                {
                                    anyResolved = true;
                                    var callCtx = new FunctionCallContext(Tables, EnvironmentId, invokeMethod.Member, TypeRefContext, fcn.CallSignature.Parameters, declaringClass, invokeMethod.ContainingClass);
                                    if (fcn.CallSignature.IsCallableConvert)
                                    {
                                        resolvedResultType |= HandleCallableConvert(callCtx, GetReturnType(callCtx));
                                    }
                                    else
                                    {
                                        resolvedResultType |= GetReturnType(callCtx);
                                    }
                                }
                            }
                        }
                    }

                    if (anyResolved)
                    {
                        if (types.IsHint || types.IncludesSubclasses)
                        {
                            resolvedResultType.SetIsHint();
                        }

                        return resolvedResultType;
                    }
                }
            }
            else
            {
                // $obj->$name() has no statically known method, so only the name expression is
                // checked.
                CheckIndirectMethodCallName(fcn.NameExpr);
            }

            //
            if (fcn.CallSignature.IsCallableConvert)
            {
                return DefaultCallableConvertType();
            }
            else
            {
                return TypeRefMask.AnyType;
            }
        }

        protected override TypeRefMask HandleIndirectFunctionCall(IndirectStMtdCall fcn)
        {
            // TypeRef is not known at this point
            CheckIndirectMethodCallName(fcn.MethodNameExpression);
            return TypeRefMask.AnyType;
        }

        /// <summary>
        /// Compile assertions.
        /// </summary>
        protected virtual TypeRefMask HandleAssert(DirectFcnCall fcn)
        {
            // first argument is special IExpression (can throw exception, but we don't know that, so we treat it as boolean)
            var p = fcn.CallSignature.Parameters;
            if (p != null)
            {
                // first argument condition:
                for (int i = 0; i < p.Length; i++)
                {
                    if (i == 0 && p[0].Expression != null)
                    {
                        VisitCondition(p[0].Expression, ConditionBranch.ToTrue);
                    }
                    else
                    {
                        VisitActualParam(p[i]);
                    }
                }
            }

            CheckAssert(fcn);

            //
            return TypeRefContext.GetBooleanTypeMask();
        }

        #endregion

        #region Closures

        protected override void HandleLambdaUseParam(LambdaFunctionExpr lambda, FormalParam p)
        {
            base.HandleLambdaUseParam(lambda, p);

            // The hook sees the use parameter after the base has handled it.
            CheckUseVar(p);
        }

        /// <summary>
        /// The body is analysed by the delegate; afterwards variables captured by reference, or by
        /// an arrow function, take their final type from the lambda's LocalsTable back into the
        /// enclosing state.
        /// </summary>
        protected override TypeRefMask HandleLambdaReturnType(LambdaFunctionExpr lambda, TypeRefMask expectedTypeMask)
        {
            TypeRefMask returnType = _handleLambdaExpr != null ? _handleLambdaExpr(TypeRefContext, expectedTypeMask, AnalysisContext, Routine, this.State, lambda) : TypeRefMask.AnyType;

            if (lambda.UseParams != null)
            {
                var lambdaTablesAwareContext = lambda.GetProperty<LocalsTable>();

                foreach (var useParam in lambda.UseParams)
                {
                    if (useParam != null)
                    {
                        if (useParam.PassedByRef || lambda.Operation == Operations.Function_Arrow)  // arrow functions pass variables by ref:
                        {
                            // useParam.Name is copied into lambda.Routine.LocalsTable; as a const value,
                            // variable index as well
                            int varIndex = State.Common.GetVarIndex(useParam.Name);
                            // Needs both the lambda's locals table and the variable in this
                            // routine's table; otherwise the outer type is left as it was.
                            if (lambdaTablesAwareContext != null && varIndex >= 0)
                            {
                                var originalVarType = TypeRefContext.AddToContext(lambdaTablesAwareContext.TypeRefContext, lambdaTablesAwareContext.GetVarType(useParam.Name));
                                // Example: &$count undefined before the closure and assigned int
                                // inside it becomes int|null outside.
                                if (State.GetVarType(varIndex).IsVoid)
                                {
                                    // not initialized before the lambda, make it nullable
                                    originalVarType |= TypeRefContext.GetNullTypeMask();
                                }

                                State.SetVarInternal(varIndex, originalVarType);
                            }
                        }
                    }
                }
            }
            return returnType;
        }

        #endregion

        #region Statements

        protected override void HandleEchoStmt(EchoStmt echo)
        {
            // Forwards the echo statement to the check hook.
            CheckEchoStmt(echo);
        }

        #endregion

        #region NewEx expression nodes

        /// <summary>
        /// Types a new expression. Exactly named classes are resolved; when there is a single class
        /// its constructor is analysed as a call whose type is the class. Without a constructor
        /// result, the arguments are visited by the unknown-member action. The result is the
        /// constructor's type, else the named class type, else a generic object type.
        /// </summary>
        protected override TypeRefMask HandleNewEx(NewEx x)
        {
            x.ClassNameRef.VisitMe(this);

            var ofType = TypeRefContext
                .AsObjectTypeMask(x.ClassNameRef, Routine, ClassGraph)
                .WithoutSubClasses;

            // Constructor analysis runs only when the expression names exactly one class.
            var singleType = TypeRefContext.GetObjectTypes(ofType).IsSingle;

            var newty = HandleMemberUseInternal(
                ofType, x.ClassNameRef.Span, x.ClassNameRef,
                node =>
                {
                    CheckNewEx(node, x.ClassNameRef);
                    if (singleType)
                    {
                        if (node.ResolveConstructor() is { HasValue: true } ctor)
                        {
                            // with multiple overloads (defined by :callsignature) take the one matching arguments

                            ctor.Member = SelectAppliableOverload(ctor.Member, x.CallSignature);

                            // TypeRefMask == the mask of the containing class
                            return HandleFunctionCall(this, new PhpMemberResolution.ResolvedMember<ITableFunction>(ctor.Member, node, ctor.ContainingClass), new QualifiedNameRef(x.ClassNameRef.Span, Name.SpecialMethodNames.Construct, Name.EmptyNames), x, x.CallSignature, true, ConditionBranch.AnyResult, Access.Read);
                        }
                        else
                        {
                            // A class missing a constructor is reported unless it is a merged
                            // table entry.
                            if (!MergedTableNode<MergedClass, ITableType>.IsMerged(node.TypeInfo, out _))
                            {
                                // merged classes are not reported
                                CheckNewExWithoutCtor(node, x.ClassNameRef, x.CallSignature);
                            }
                        }
                    }

                    // Returning null lets HandleMemberUseInternal treat the class as giving no
                    // type, so the arguments are visited by the action below.
                    return null;
                },
            () =>
            {
                // preanalysis
                VisitCallSignature(x.CallSignature);
            },
            null);

            // Example: new Foo(1) where Foo has no constructor keeps the Foo mask; an unresolvable
            // target falls through to a generic object.
            ofType = newty.IsVoidOrAnyType ? ofType : newty;
            if (!ofType.IsVoidOrAnyType)
            {
                return ofType;
            }

            return TypeRefContext.GetObjectTypeMask();
        }

        #endregion

        /// <summary>
        /// A routine-specific global type is tried first, then the tables' global variable entry,
        /// then the base handling.
        /// </summary>
        protected override TypeRefMask HandleGlobalVar(VariableName varname, Span span)
        {
            if (RoutineHelpers.TryGetGlobalVarType(Routine, varname, ClassGraph, TypeRefContext, out var routineTypeMask))
            {
                return routineTypeMask;
            }

            var globalVariable = _tables.GetGlobalVar(varname);
            if (globalVariable != null)
            {
                return globalVariable.GetExpectedType(TypeRefContext, null);
            }

            return base.HandleGlobalVar(varname, span);
        }

        /// <summary>
        /// Only named class references are checked; the node returned is discarded, so this is
        /// called for its reports.
        /// </summary>
        void CheckTypeRef(Renvilia.PHP.Syntax.Ast.TypeRef tref)
        {
            if (tref is INamedTypeRef classref)
            {
                HandleTypeRef(ResolveClassNode(classref.ClassName), null, tref.Span, tref);
            }
        }

        /// <summary>
        /// On type reference encountered. This method is called for every class/traits/interface type reference on the tree.
        /// For unknown classes an unknown class error may occur.
        /// </summary>
        private ClassRefNode HandleTypeRef(ClassRefNode node, ITypeRef typeref, Span span, Renvilia.PHP.Syntax.Ast.TypeRef typeref_original)
        {
            if (node != null)
            {
                if (node.Exists)
                {
                    if (typeref_original != null)
                    {
                        CheckTypeUse(node.TypeInfo, span, typeref_original);
                    }

                    return node;
                }

                //
                if (typeref_original != null)
                {
                    if (typeref == null || (typeref.IsObject && !typeref.IsPrimitiveType))
                    {
                        CheckUnknownTypeUse(node.QualifiedName, span, typeref_original);
                    }
                }
            }

            // 
            return null;
        }

        protected override bool? HandleIsAssignable(TypeRefMask type, TypeRefMask ofType, Renvilia.PHP.Syntax.Ast.TypeRef ofTypeRef)
        {
            // The parameter copy ignores subclasses, so a mask allowing subclasses still matches
            // its base class exactly.
            type.IncludesSubclasses = false; // Types can be downcasted to base class
            // Identical known, non-hint masks are assignable; otherwise object types are checked
            // for existence and the answer is left undecided with null.
            if (!(type | ofType).IsAnyType && !type.IsHint && type == ofType)
            {
                // exact match
                return true;
            }

            //
            // only compare object-based types:
            var objTypes = TypeRefContext.GetObjectTypes(ofType);
            foreach (var tref in objTypes)
            {
                // HandleTypeRef warns about unknown type
                HandleTypeRef(ResolveClassNode(tref), tref, ofTypeRef.Span, ofTypeRef);
            }

            return null;
        }

        /// <summary>
        /// Resolves Class::CONST across matching classes, merges the declared types, and reports
        /// each found declaration, a missing constant on a found class, or an unknown class.
        /// </summary>
        protected override TypeRefMask HandleClassConstant(DirectClassConstUse constant)
        {
            using (var resolved_methods_scope = Renvilia.PHP.DocComments.ObjectPool.ListPool<PhpMemberResolution.ResolvedMember<ITableConstant>>.Scoped(out var resolved_methods))
            {
                // ofType is default, so resolution uses the target type reference alone.
                var resolveResult = ResolveMember(resolved_methods, default, constant.TargetType, (_node, _constant_name) => _node.GetConstant(_constant_name), constant.Name);

                var type = PhpMemberResolution.MergeType(TypeRefContext, resolved_methods, (m, binding, arg) => m.Member.GetType(arg.TypeRefContext, binding), this) ?? TypeRefMask.AnyType;

                if (resolveResult.ClassFound)
                {
                    if (resolveResult.MembersFound != 0)
                    {
                        // Already resolved by ResolveMemeber (Checks IsStatic and etc.)
                        for (int i = 0; i < resolved_methods.Count; i++)
                        {
                            CheckClassConstantUse(constant.TargetType, resolved_methods[i].Member, resolved_methods[i].DeclaringClass);
                        }
                    }
                    else
                    {
                        CheckUnknownConstantUse(new QualifiedName(new Name(constant.Name.Value)), constant.NamePosition, constant.TargetType);
                    }
                }
                else
                {
                    // type reference already checked in ResolveMember
                    if (constant.TargetType is INamedTypeRef tref)
                    {
                        CheckUnknownTypeUse(tref.ClassName, tref.Span, constant.TargetType);
                    }
                }

                //
                return type;
            }
        }

        #region Field resolution

        /// <summary>
        /// Types a property access. Declarations are resolved across the receiver's classes, or a
        /// magic accessor is chosen, and their types are merged. Writes check the value and record
        /// undeclared types in _properties. Reads of undeclared or hinted properties take types
        /// gathered from writes, from IDynamicTables on the final pass or from _properties on the
        /// first.
        /// </summary>
        private TypeRefMask HandleFieldUse(VariableName varname, Span varNameSpan, TypeRefMask ofType, Span ofTypeSpan, Renvilia.PHP.Syntax.Ast.TypeRef ofTypeRef, Access access)
        {
            using (var resolved_methods_scope = Renvilia.PHP.DocComments.ObjectPool.ListPool<PhpMemberResolution.ResolvedMember<ITableVar>>.Scoped(out var resolved_methods))
            {
                // Static access looks for no magic accessor; a read looks for __get and a write
                // for __set.
                PhpMemberResolution.ResolveMemberResult resolveResult = ResolveMember(resolved_methods, ofType, ofTypeRef, (node, _varname) => node.GetField(_varname), varname, IsStaticCall(ofTypeRef) == true ? default : (access.IsRead ? Name.SpecialMethodNames.Get : Name.SpecialMethodNames.Set));

                // find the type amongs multiple possible declarations:
                var type = PhpMemberResolution.MergeType(TypeRefContext, resolved_methods, (_info, _binding, _self) => _info.Member.GetExpectedType(_self.TypeRefContext, _binding), this) ?? TypeRefMask.AnyType;
                if (resolveResult.ClassFound)
                {
                    // A @mixin dynamic class may provide any property, so the merged type is
                    // widened to any and hinted.
                    if (resolveResult.IsDynamicClass)
                    {
                        // PHPDoc @mixin dynamic class
                        // The result may be any type, since we don't know it exactly in mixin class
                        type = TypeRefContext.MergeMixedAware(TypeRefMask.AnyType, type);
                        type = type.WithHintFlag; // May be any type
                    }

                    // Just hinted type
                    if (ofType.IsHint)
                    {
                        type = type.WithHintFlag;
                    }

                    if (resolveResult.MembersFound != 0)
                    {
                        for (int i = 0; i < resolved_methods.Count; i++)
                        {
                            CheckPropertyUse(resolved_methods[i].Member, resolved_methods[i].DeclaringClass.QualifiedName, varNameSpan, access, IsStaticCall(ofTypeRef) == true, resolved_methods[i].DeclaringClass);
                        }
                    }
                    else if (!resolveResult.IsDynamicClass && !resolveResult.MagicAccessor.HasValue)
                    {
                        if (access.IsRead && !access.IsCheck)
                        {
                            ReportUnknownPropertyUse(new VariableNameRef(varNameSpan, varname), ofType, ofTypeRef != null);
                        }
                    }

                    // special case for function which never returns
                    if (type.IsVoid)
                    {
                        // A void merge comes from declarations without usable types and is turned
                        // into a hinted any type.
                        type = TypeRefMask.AnyType.WithHintFlag;
                    }

                    // With only a magic accessor, the type of __get or __set is its return type,
                    // and the getter/setter hook is called.
                    if (resolveResult.MagicAccessor.HasValue && resolveResult.MembersFound == 0 && type.IsVoidOrAnyType)
                    {
                        // Should return type of the <get> method
                        var analysisContext = new AnalysisContext();
                        type = resolveResult.MagicAccessor.Member.GetReturnType(TypeRefContext, resolveResult.MagicAccessor.CreateBinding(), ref analysisContext);
                        CheckGetterSetterPropertyUse(ofType, new VariableNameRef(varNameSpan, varname), ofTypeRef != null, access, resolveResult.MagicAccessor, type);
                    }
                }

                // Resolve array types from class usage as array: $params['val'][...]: ArrayObject<<T1>, T2>|array{val: <T2>}
                if (TypeRefContext.IsAnObject(ofType))
                {
                    foreach (var primitiveType in TypeRefContext.GetPrimitiveTypes(ofType))
                    {
                        if (primitiveType is IStructuredObjectTypeRef arrayObj)
                        {
                            foreach (var it in arrayObj.Properties)
                            {
                                if (varname.Equals(it.Key.StringKey))
                                {
                                    type = type.IsAnyType ? it.Value : it.Value | type;
                                    type = type.WithHintFlag;
                                }
                            }
                        }
                    }
                }

                //
                CheckPropertyUse(varname, varNameSpan, ofType, ofTypeSpan);

                // Undeclared properties still get a key: the first declaring class when found, or
                // the receiver's single object type.
                var dyproperty = resolved_methods.Count != 0 ? new DynamicPropertyKey(resolved_methods[0].DeclaringClass.QualifiedName, varname) : default(DynamicPropertyKey);
                if (resolved_methods.Count == 0 && ofType.IsSingleType) // Class definition is not here, still we create property
                {
                    var singleType = TypeRefContext.GetObjectTypes(ofType).FirstOrDefault();
                    if (singleType != null)
                    {
                        dyproperty = new DynamicPropertyKey(singleType.QualifiedName, varname);
                    }
                }

                // A write evaluates to the assigned value's type.
                if (access.IsWrite)
                {
                    if (!type.IsVoidOrAnyType && !type.IsHint)
                    {
                        CheckPropertyAssignment(varname, varNameSpan, ofType, ofTypeSpan, type, access.RValueType, access.RValueSpan);
                    }

                    // Only properties without a known declared type are tracked dynamically.
                    if (dyproperty.IsValid && type.IsVoidOrAnyType)
                    {
                        _properties.SetPropertyType(dyproperty, access.RValueType);
                    }

                    return access.RValueType;
                }
                else if (access.IsRead && dyproperty.IsValid)
                {
                    //
                    if (TypeHelpers.IsThisType(TypeRefContext, Routine, ofType))
                    {
                        // Reading a property of $this may depend on writes later in the routine,
                        // so a second pass is requested.
                        Requires2ndPass = true;
                    }

                    // the expected type has not been specified:
                    if (type.IsVoidOrAnyType || type.IsHint)
                    {
                        TypeRefMask scanned_type = 0;
                        // On the final pass the tables' dynamic property type is preferred, null
                        // removed; on the first pass only the locally collected type is available.
                        if (Is2ndPass || !Requires2ndPass)
                        {
                            // ignore null -- will be handled by isset()
                            // request the type from the dynamic var table
                            var dynamicProperty = (_tables as IDynamicTables)?.GetDynamicProperty(dyproperty);
                            scanned_type = TypeRefContext.WithoutNull(dynamicProperty != null ? dynamicProperty.GetExpectedType(TypeRefContext, null) : _properties.GetPropertyType(dyproperty));
                        }
                        else
                        {
                            scanned_type = _properties.GetPropertyType(dyproperty);
                        }

                        //
                        if (access.IsEnsureArray)
                        {
                            // An array-ensuring access on an empty or null-only property records
                            // it as an array of the assigned value type.
                            if (type.IsVoid || scanned_type.IsVoid || (TypeRefContext.IsNull(scanned_type) && scanned_type.IsSingleType))
                            {
                                _properties.SetPropertyType(dyproperty, scanned_type = TypeRefContext.GetArrayTypeMask(access.RValueType));
                            }
                        }

                        // During the first pass of a two-pass analysis the scanned type replaces
                        // an unknown type outright.
                        if (type.IsAnyType && !Is2ndPass && Requires2ndPass)
                        {
                            type = scanned_type;
                        }
                        else
                        {
                            type = type.IsAnyType ? scanned_type : TypeRefContext.MergeMixedAware(type, scanned_type);
                            if (type.IsVoid)
                            {
                                // if (scanned_type.IsVoid) we're already in 2nd pass or somebody else will take care of assigning a correct type
                                // at least we've tried to obtain a type and we don't want to return "pure" false here
                                if (Is2ndPass || !Requires2ndPass)
                                {
                                    // A void result on the final pass becomes any type rather than
                                    // an empty mask.
                                    type = TypeRefMask.AnyType;
                                }
                            }
                        }
                    }
                }

                //
                // tainted value or '*mixed*'
                return type.WithoutHintFlag;
            }
        }

        protected override TypeRefMask HandleFieldUse(DirectStFldUse field, Access access)
        {
            // The target class is checked before the field is resolved.
            CheckTypeRef(field.TargetType);

            // Some method calls like First().StaticProperty = result will call this a second time, do not process it more than 1 per state per node
            if (State.TryGetExpressionType(field, out var existingType))
            {
                // Already transformed
                return existingType;
            }

            // Unlike static method calls, subclasses are not removed from a static field's
            // receiver mask.
            var ofType = TypeRefContext.AsObjectTypeMask(field.TargetType, Routine, ClassGraph);

            return HandleFieldUse(
                field.PropertyName, field.NameSpan,
                ofType,
                field.TargetType.Span, field.TargetType,
                access);
        }

        protected override TypeRefMask HandleFieldUse(DirectVarUse varuse, TypeRefMask ofType, Access access)
        {
            if (State.TryGetExpressionType(varuse, out var existingType))
            {
                return existingType;
            }

            // Instance property access has no syntax type reference, so it is not treated as a
            // static access.
            return HandleFieldUse(
                varuse.VarName, varuse.NameSpan,
                ofType,
                varuse.IsMemberOf.Span, null,
                access);
        }

        /// <summary>
        /// Decides reachability of a match arm. A condition whose type is not assignable from the
        /// match value is unreachable, and is reported only when the arm lists several. When the
        /// match value is a ::class constant, a string condition naming an unknown class is
        /// reported and not counted. The arm is unreachable when no condition counts.
        /// </summary>
        protected override bool HandleMatchArm(IMatchArm arm)
        {
            // NOTE: Optimizes only the Match Arm
            if (arm.ContainingElement is MatchEx { } matchEx)
            {
                var conditionList = arm.ConditionList;
                if (conditionList != null && conditionList.Length > 0)
                {
                    var anyMatchingCondition = false;
                    for (var i = 0; i < conditionList.Length; i++)
                    {
                        var condition = conditionList[i];
                        if (!TypeHelpers.IsAssignableFrom(condition.TypeRefMask(), matchEx.MatchValue.TypeRefMask(), TypeRefContext, ClassGraph, true))
                        {
                            // Match arm does not fit the constraint type
                            if (conditionList.Length > 1)
                            {
                                CheckUnreachableCondition(condition);
                            }
                        }
                        else
                        {
                            // Check unknown class constant accesses: User::class
                            if (SyntaxFacts.IsClassConstUse(matchEx.MatchValue, out var targetType))
                            {
                                if (condition is StringLiteral strLit)
                                {
                                    // The string is parsed as a class name and looked up directly
                                    // in the tables.
                                    var qname = QualifiedName.Parse(strLit.Value, false);
                                    if (Tables.GetClass(qname) == null)
                                    {
                                        var tref = new TranslatedTypeRef(strLit.Span, qname.WithFullyQualified(true), new IndirectTypeRef(strLit.Span, strLit));
                                        CheckUnknownTypeUse(qname, strLit.Span, tref);
                                        continue;
                                    }
                                }
                            }

                            anyMatchingCondition = true;
                        }
                    }

                    if (!anyMatchingCondition)
                    {
                        CheckUnreachableMatchArm(arm);
                    }

                    return anyMatchingCondition;
                }
            }

            return base.HandleMatchArm(arm);
        }

        protected override TypeRefMask HandlePipeOperation(Expression leftExpr, Expression rightExpr)
        {
            // The check runs before the base computes the pipe's result.
            CheckPipeOperation(leftExpr, rightExpr);

            return base.HandlePipeOperation(leftExpr, rightExpr);
        }

        /// <summary>
        /// Unions the return types of all callable types in the mask; a mask with no callable type
        /// gives any type.
        /// </summary>
        protected override TypeRefMask HandleCallableResultTypeRefMask(TypeRefMask tmask)
        {
            TypeRefMask result = 0;
            foreach (var t in TypeRefContext.GetTypes(tmask))
            {
                if (t is ICallableTypeRef callable)
                {
                    result |= callable.GetReturnType();
                }
            }

            return result.IsUninitialized ? TypeRefMask.AnyType : result;
        }


        #endregion

        #region Member resolution

        private ClassRefNode ResolveClassNode(ITypeRef tref)
        {
            // Delegates to PhpMemberResolution with this routine, class graph and type context, so
            // self and static resolve relative to the routine.
            return PhpMemberResolution.ResolveClassNode(Routine, ClassGraph, TypeRefContext, tref);
        }

        private ClassRefNode ResolveClassNode(QualifiedName qname, TypeRefMask[] typeArguments = null)
        {
            return PhpMemberResolution.ResolveClassNode(Routine, ClassGraph, TypeRefContext, qname, typeArguments);
        }

        #region Helper methods

        private PhpMemberResolution.ResolveMemberResult ResolveMember<TMember, TArg>(List<PhpMemberResolution.ResolvedMember<TMember>> list, in TypeRefMask ofType, Renvilia.PHP.Syntax.Ast.TypeRef ofTypeRef, Func<ITableType, TArg, TMember> resolver, TArg arg0, Name magicAccessorMethod = default)
            where TMember : class
        {
            // magicAccessorMethod defaults to no name, meaning no magic accessor is sought.
            return PhpMemberResolution.ResolveMember(Routine, ClassGraph, TypeRefContext, list, ofType, ofTypeRef, resolver, arg0, magicAccessorMethod);
        }

        /// <summary>
        /// Only object, non-primitive, non-lambda references are looked up. The class node is bound
        /// with the reference's type arguments before the method search, which honours
        /// checkSubTypes and the static filter; other references give false with default outputs.
        /// </summary>
        private bool ResolveMethod(ITypeRef classTypeRef, Name methodName, bool checkSubTypes, bool? @static, out MemberValue<ITableFunction> method, out ClassRefNode callerType)
        {
            if (classTypeRef != null && classTypeRef.IsObject && !classTypeRef.IsPrimitiveType && !classTypeRef.IsLambda)
            {
                // Bind Type Arguments in the class node
                callerType = ClassGraph[classTypeRef.QualifiedName].Bind(ClassGraph, TypeRefContext, classTypeRef.TypeArguments);

                method = callerType.GetMethod(methodName, checkSubTypes, ClassGraph, @static);
                return method.HasValue;
            }
            else
            {
                method = default;
                callerType = null;
                return false;
            }
        }

        #endregion

        #endregion

    }
}
