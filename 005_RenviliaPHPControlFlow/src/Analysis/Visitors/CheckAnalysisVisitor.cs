/*
 * Runs the error checks over one routine's control flow graph and reports what it finds to the
 * handler in the settings. The base visitor walks the graph and calls the Check* overrides, and
 * they add errors through AddError. Each error goes into a list kept as a property on the AST node
 * being checked, a block or the graph itself, and BeginChecks picks which node that is. VisitCFG
 * clears those lists, runs the walk, then runs the routine-level checks. On the last pass it sends
 * the graph's own control flow errors and every recorded list to the handler. The class also
 * implements ICommonErrorSink, so helpers that take a sink add into the same lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Syntax.Helpers;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    using TypeRef = Renvilia.PHP.Syntax.Ast.TypeRef;
    using PrimitiveTypeRef = Renvilia.PHP.Syntax.Ast.PrimitiveTypeRef;

    /// <summary>
    /// Implements analysis of given CFG.
    /// </summary>
    internal class CheckAnalysisVisitor : TablesAnalysisVisitor, ICommonErrorSink
    {
        /// <summary>
        /// Settings given to the constructor. They hold the strict-types flag, the switches for
        /// unknown symbols, undefined functions, unknown properties and parentheses, and the
        /// handler that ReportErrors sends errors to.
        /// </summary>
        Errors.ErrorAnalysisSettings _settings;

        /// <summary>
        /// Return type of current routine. <c>uninitialized</c>, <c>void</c> or specific type.
        /// </summary>
        public TypeRefMask ExpectedReturnType
        {
            // Worked out again on every read, from the declared return type first and then from
            // the doc comment. CheckReturns reads it once and keeps it in a local.
            get
            {
                // The default mask is uninitialized. It stays that way when the routine has
                // neither a return type nor a @return tag, and CheckReturns then takes that to
                // mean the returned expressions decide the type.
                TypeRefMask expectedType = default;

                // compute from return type if available
                if (this.Routine.ReturnType != null)
                {
                    // WithHintFlag marks the mask as coming from a declared type hint, not from
                    // inference.
                    expectedType = this.TypeRefContext.GetTypeMask(this.Routine.ReturnType, this.Routine, null).WithHintFlag;
                }

                // check documentation //
                if (expectedType.IsAnyType || expectedType.IsUninitialized)
                {
                    // The doc comment is used only when the declared type is missing or says
                    // nothing (any type), so a real type hint always wins over @return.
                    var tag_ret = RoutineHelpers.GetRoutineDocType(this.Routine, this.Tables, ExpectedRoutineDocType.RoutineDocUse.Return); // resolve doc type
                    if (tag_ret.TryGetReturnTag(out var tag))
                    {
                        // The else branch covers two cases: the tag cannot be resolved, or it
                        // resolves but has no type name. Either way the expected type falls back
                        // to any type, which turns off the return type checks.
                        if (tag_ret.TryResolveReturnType(this.TypeRefContext, out expectedType) && tag.TypeName != null)
                        {
                            // A @return that names void, alone or in a union, also accepts null. A
                            // bare `return;` or falling off the end then gives a value that fits.
                            if (TypeNameParser.TypeNameContains(tag.TypeName.AsSpan(), "void"))
                            {
                                expectedType |= this.TypeRefContext.GetNullTypeMask();
                            }
                        }
                        else
                        {
                            expectedType = TypeRefMask.AnyType;
                        }
                    }
                }

                return expectedType;
            }
        }

        /// <summary>
        /// A routine counts as deprecated when either the routine element or its containing type
        /// carries a deprecation mark. CheckTargetEnvironment uses this to skip warnings about
        /// calls to deprecated code from code that is deprecated itself.
        /// </summary>
        static bool IsRoutineDeprecated(IRoutine routine)
        {
            return SemanticUtils.IsDeprecated(routine.Element, out _) ||
                SemanticUtils.IsDeprecated(routine.TypeCtx, out _);
        }

        /// <summary>
        /// Strict mode comes from the settings and is not worked out from the source, so the base
        /// visitor and these checks all agree on it.
        /// </summary>
        protected override bool HasStrictTypes => _settings.HasStrictTypes;

        /// <summary>
        /// Every argument except the settings goes on to the base TablesAnalysisVisitor. The
        /// settings are kept here for the checks.
        /// </summary>
        public CheckAnalysisVisitor(TypeRefContext typeRefContext, LambdaFunctionExprHandler handleLambdaExpr, ITables tables, IRoutine routine, Errors.ErrorAnalysisSettings settings, AnalysisContext context, PhpEnvironmentId environmentId, ITables tablesWithUndefinedSymbols) : base(typeRefContext, handleLambdaExpr, tables, routine, context, environmentId, tablesWithUndefinedSymbols)
        {
            _settings = settings;
        }

        #region ICommonErrorSink

        /// <summary>
        /// As a sink this visitor is always enabled. Whether an error is actually kept depends on
        /// AddError having a container.
        /// </summary>
        bool ICommonErrorSink.IsEnabled => true;
        /// <summary>
        /// Sink callers get back the stored instance, which may be an earlier equal error and not
        /// the one they passed in.
        /// </summary>
        CommonError ICommonErrorSink.Add(Errors.CommonError err) => AddError(err);

        /// <summary>
        /// Resets internal state.
        /// </summary>
        private void Cleanup()
        {
            // Called at the end of VisitCFG. Only the visitor's own references are dropped. The
            // lists stay as properties on their AST nodes, so a later pass can find and clear
            // them.
            _errorBuckets = null;
            _lazyErrorsBucket = null;
            _errorsContainer = null;
        }

        /// <summary>
        /// The AST node whose list receives new errors. BeginChecks sets it to the current block or
        /// to the whole graph.
        /// </summary>
        AstNode _errorsContainer = null;
        /// <summary>
        /// The list of the current container. It is loaded by BeginChecks, or created on the first
        /// AddError, and is null until one of them runs.
        /// </summary>
        List<CommonError> _lazyErrorsBucket = null;
        /// <summary>
        /// Every list touched during this visit, in the order first seen. ReportErrors joins them
        /// after the graph's own errors.
        /// </summary>
        List<List<CommonError>> _errorBuckets = null;

        /// <summary>
        /// Finds or creates the container's list, then adds the error unless an equal one is
        /// already there. The result is the error kept in the list, or null when no container is
        /// set.
        /// </summary>
        protected CommonError AddError(CommonError error)
        {
            if (_lazyErrorsBucket == null)
            {
                // With no container there is nowhere to store the error, so it is dropped and
                // callers get null. The later code checks that null before calling methods on the
                // result.
                if (_errorsContainer == null)
                    return null;

                // A list is created and attached to the node only when the node has none. It is
                // recorded in _errorBuckets at the same moment so ReportErrors will see it.
                if (!_errorsContainer.TryGetProperty(out _lazyErrorsBucket))
                {
                    _errorsContainer.SetProperty(_lazyErrorsBucket = new List<CommonError>());

                    if (_errorBuckets == null)
                        _errorBuckets = new List<List<CommonError>>();
                    _errorBuckets.Add(_lazyErrorsBucket);
                }
            }

            var errorsBucket = _lazyErrorsBucket;

            // Duplicates are found with Equals by a linear scan. An error raised twice for the
            // same place is stored once, and the first instance is returned so callers can still
            // adjust its severity or suggestion.
            for (int i = 0; i < errorsBucket.Count; i++)
            {
                if (errorsBucket[i].Equals(error))
                {
                    return errorsBucket[i];
                }
            }

            errorsBucket.Add(error);
            return error;
        }

        /// <summary>
        /// The overloads below only build a CommonError from an ErrorInfo, a span and message
        /// arguments, then pass it to the main AddError.
        /// </summary>
        CommonError AddError(Errors.ErrorInfo error, Text.Span span)
        {
            return AddError(CommonError.Create(span, error));
        }

        CommonError AddError(Errors.ErrorInfo error, Text.Span span, string param0)
        {
            return AddError(CommonError.Create(span, error, param0));
        }

        /// <summary>
        /// The params overload takes any number of message arguments. The single-string overload
        /// above is picked when there is exactly one string.
        /// </summary>
        CommonError AddError(Errors.ErrorInfo error, Text.Span span, params object[] parameters)
        {
            return AddError(CommonError.Create(span, error, parameters));
        }

        #endregion

        /// <summary>
        /// Points the sink at the whole graph without clearing it, so these errors are added to the
        /// graph's list next to any already there from this pass.
        /// </summary>
        protected override void CheckExitPaths(ControlFlowGraph cfg, UnreachableBlockVisitor.State state)
        {
            // This runs with clear set to false. VisitCFG already cleared the graph's list at the
            // start of the pass, and clearing here would drop errors added since then.
            BeginChecks(cfg, false);
            //Report Unreachable exit statement

            if (state.IsExitUnreachable && !RoutineHelpers.IsGlobal(Routine) && !state.Throws && !RoutineHelpers.NeverReturns(Routine))
            {
                AddError(Err.UnreachableExit, this.Routine.Name.Span);
            }

            // Each unreachable block is reported at its first element. Blocks with no elements
            // give no error.
            foreach (var unreachableBlock in state.UnreachableBlocks)
            {
                var element = unreachableBlock.GetFirstElement();

                if (element != null)
                {
                    AddError(Err.UnreachableCode, element.Span);
                }
            }

            // Return checks run last because they use the same state: return statements, whether
            // the routine can exit without a return, and whether it throws.
            CheckReturns(cfg, state);
        }

        /// <summary>
        /// Checks each return statement against ExpectedReturnType. It also checks paths that end
        /// with no return, never-returning routines, and the special rules of magic methods.
        /// </summary>
        private void CheckReturns(ControlFlowGraph cfg, UnreachableBlockVisitor.State state)
        {
            var returns = state.ReturnStatements;
            var expectedReturn = ExpectedReturnType;
            // Starts false. It is turned on only for a real declared type that is neither void,
            // any nor nullable; the branches below decide.
            bool reportVoid = false; // warns when a void return without parameters found when function has non void return type

            // A non-void, non-any expected type that is not null means every return must give a
            // value.
            if (!expectedReturn.IsVoidOrAnyType && !TypeRefContext.IsNull(expectedReturn))
            {
                // declared return type
                reportVoid = true;
            }
            else if ((object)Routine.ReturnType != null)
            {
                // Reached when the expected mask is void, any or null but a return type is still
                // declared. For example, `: void` leaves reportVoid false, while `: mixed` sets it
                // true.
                if (Routine.ReturnType is PrimitiveTypeRef primitive)
                {
                    reportVoid = primitive.PrimitiveTypeName != PrimitiveTypeRef.PrimitiveType.@void;
                }
                else if (!(Routine.ReturnType is NullableTypeRef))
                {
                    // A nullable declaration such as `?Foo` leaves reportVoid false, so a bare
                    // `return;` is not reported for it. Any other non-primitive declared type sets
                    // it true.
                    reportVoid = true;
                }
            }

            // Generators are left out: a return in a generator does not give the value the caller
            // receives, so it is not checked against the return type.
            if (returns.Length > 0 && !HasYield)
            {
                // A routine marked as never returning may not contain any return statement. Each
                // one is reported and the remaining checks are skipped.
                if (RoutineHelpers.NeverReturns(Routine))
                {
                    // report error
                    foreach (var ret in returns)
                        AddError(Err.NeverReturningReturns, ret.Span);

                    return;
                }
                else
                {
                    // With no hint and no @return, the expected type becomes the union of all
                    // returned expression types. The per-return check below then compares each
                    // return against that union.
                    if (expectedReturn.IsUninitialized)
                    {
                        // we don't have any type hint
                        // we have to gather type from the returned expressions
                        foreach (var r in returns)
                            if (r.Expression != null)
                                expectedReturn |= r.Expression.TypeInfoValue;

                        // An inferred type says nothing about whether a value is required, so a
                        // bare `return;` is not reported in this case.
                        reportVoid = false;
                    }

                    foreach (var ret in returns)
                    {
                        if (ret.Expression != null)
                        {
                            // The cast reads the expression's inferred type as a mask so it can be
                            // tested for void and for assignability.
                            var actual = (TypeRefMask)ret.Expression.TypeInfoValue;
                            // A void value comes from a call that returns nothing. It is reported
                            // only when reportVoid is on, and only if the call's name can be
                            // found, because the error is placed on that name.
                            if (actual.IsVoid)
                            {
                                // returning void does not throw TypeError even with IsStrictType==true
                                if (reportVoid)
                                    if (TryGetFunctionName(ret.Expression as FunctionCall, out var fnName))
                                        AddError(Err.VoidReturned, fnName.Span, fnName.Name.Value);
                            }
                            else
                            {
                                // Assignability is checked with the class graph, so subclasses
                                // count as their base types. Strict mode comes from the settings,
                                // so scalar conversions that are allowed otherwise are refused
                                // when strict types are on.
                                if (!expectedReturn.IsAssignableFrom(actual, this.TypeRefContext, this.ClassGraph, this._settings.HasStrictTypes))
                                {
                                    AddError(Err.ReturnTypeMismatch, ret.Expression.Span, this.Routine.Name.ToString(),
                                    TypeRefContext.ToString(expectedReturn),
                                    TypeRefContext.ToString(actual));
                                }
                            }
                        }
                        else if (reportVoid) // reports on return only; implicit return is ignored
                        {
                            // A bare `return;` where a value is required is reported as a
                            // mismatch, with void shown as the type returned.
                            AddError(Err.ReturnTypeMismatch, ret.Span, this.Routine.Name.ToString(),
                                TypeRefContext.ToString(expectedReturn),
                                TypeRefMask.VoidTypeName);
                        }
                    }
                }
            }

            // These are else-if branches, so a generator gets neither of the checks below.
            if (HasYield)
            {
                // returns of generators are not checked
            }
            else if (reportVoid && state.ExitsWithoutReturn)
            {
                // forbidden for constructor
                if (!RoutineHelpers.IsConstructor(Routine) && !RoutineHelpers.IsDestructor(Routine))
                    AddError(Err.NotAllPathsReturn, Routine.Name.Span, this.Routine.Name.ToString());
            }
            else if (state.ExitsWithoutReturn && RoutineHelpers.NeverReturns(Routine))
            {
                // report error
                AddError(Err.NeverReturningReturnsImplicitly, Routine.Name.Span);
            }

            // Only methods whose name starts with two underscores go on to the magic method
            // checks. Names are compared with ordinal, case-sensitive matching.
            if (Routine.Element is MethodDecl method && method.Name.Name.Value.StartsWith("__", StringComparison.Ordinal))
            {
                CheckMagickMethods(expectedReturn, method, state);
            }
        }

        /// <summary>
        /// Extra rules for constructors, destructors and __toString, checked on the return
        /// statements gathered by the unreachable-block pass.
        /// </summary>
        void CheckMagickMethods(TypeRefMask expectedReturn, MethodDecl method, UnreachableBlockVisitor.State state)
        {
            var name = method.Name.Name;

            // check return statements from magick methods
            if (name.IsConstructName || name.IsDestructName)
            {
                // return without parent::__construct() or parent::__destruct() is not allowed
                foreach (var r in state.ReturnStatements)
                {
                    // A bare `return;` passes. So does returning a static call to a method with
                    // the same name, such as `return parent::__construct();`. Any other value is
                    // reported.
                    if (r.Expression == null || (r.Expression is DirectStMtdCall mcall && mcall.MethodName.Name == name))
                    {
                        // OK
                        continue;
                    }

                    // The error uses the method name exactly as written in the source.
                    AddError(Err.MustNotReturnValue, r.Span, name.Value);
                }
            }

            // __toString must have returns string
            if (name.IsToStringName)
            {
                // With no return statements at all, the error goes on the method name, not on a
                // statement.
                if (state.ReturnStatements.Length == 0)
                {
                    // When the end of the method cannot be reached, UnreachableExit already
                    // reports it. This check is skipped so the problem is not reported twice.
                    if (!state.IsExitUnreachable)
                        AddError(Err.MustReturnString, method.Name.Span, name.Value);
                    // else => error is reported at UnreachableExit
                }
                else
                {
                    foreach (var r in state.ReturnStatements)
                    {
                        // The helper's result is compared with false, not negated, so a result
                        // that is neither true nor false does not produce an error.
                        if (TypeHelpers.IsStringOrMixed(r.Expression, this.TypeRefContext) == false)
                            AddError(Err.MustReturnString, r.Span, name.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Analyzes overall routine usage.
        /// </summary>
        void CheckRoutine()
        {
            // The type context can hold only a limited number of types. Once 62 or more are in
            // use, inference for the routine is reported as cut short, with an error carrying the
            // routine's qualified name.
            if (TypeRefContext.TypesCount >= 62)
            {
                // issue error:
                var span = Routine.Name.Span;
                // Some routines have no name span. The error then goes on the first three
                // characters of the body so it still has a place in the source.
                if (span.IsValid == false)
                {
                    span = new Text.Span(Routine.BodySpan.Start, 3);
                }
                AddError(Err.TooManyTypesForTypeInferring, span, Routine.Name.QualifiedName.Name.Value);
            }
        }

        /// <summary>
        /// Reports the local variables and the parameters of a function that are never read. The
        /// variables of the global code are globals, they are not checked.
        /// </summary>
        void CheckVarsUse()
        {
            // Variables in global code belong to the global scope and may be read elsewhere, so
            // they are never reported as unused.
            if (RoutineHelpers.IsGlobal(Routine))
            {
                return;
            }

            var common = State.Common;
            var locals = common.Table.LocalVariables;
            for (int i = 0; i < locals.Length; i++)
            {
                // Local variables are matched to their use flags by position: index i in the table
                // is index i in the common state.
                if (common.IsUnused(i))
                {
                    var v = locals[i];
                    // Only plain locals and parameters are reported. Other variable kinds in the
                    // table are left alone even when unused.
                    if (v.Type == LocalVariable.VarType.LocalVariable)
                    {
                        AddError(Err.UnusedVariable, v.Name.Span, v.Name.Name.Value);
                    }
                    else if (v.Type == LocalVariable.VarType.Parameter && !v.IsConstructorProperty)
                    {
                        // A parameter that is promoted to a constructor property is left out,
                        // since the class stores it even when the body never reads it.
                        AddError(new UnusedParameterError(v.Name.Span, v.Name.Name));
                    }
                }
            }
        }

        /// <summary>
        /// Checks each goto label the graph collected, using flags set while the graph was built.
        /// </summary>
        void CheckLabels(ControlFlowGraph cfg)
        {
            var labels = cfg.Labels;
            if (labels != null)
            {
                foreach (var lbl in labels)
                {
                    // A label that is never defined is reported on the goto that uses it. Only a
                    // defined label can be reported as redefined, so the two errors never come
                    // together.
                    if ((lbl.Flags & ControlFlowGraph.LabelBlockFlags.Defined) == 0)
                        AddError(Err.UndefinedLabel, lbl.GotoSpan, lbl.Label);
                    else if ((lbl.Flags & ControlFlowGraph.LabelBlockFlags.Redefined) != 0)
                        AddError(Err.LabelRedefined, lbl.LabelSpan, lbl.Label);

                    // The unused check does not depend on the first two, so a label can be
                    // reported both as redefined and as never used.
                    if ((lbl.Flags & ControlFlowGraph.LabelBlockFlags.Used) == 0)
                        AddError(Err.UnusedLabel, lbl.LabelSpan, lbl.Label);
                }
            }
        }

        /// <summary>
        /// Checks that the classes named in parameter type hints and in the return type exist in
        /// the class graph.
        /// </summary>
        void CheckSignature()
        {
            var routine = Routine;
            var sign = routine.Signature.FormalParams;
            if (sign != null && sign.Length != 0)
            {
                foreach (var p in sign)
                {
                    // Null entries in the formal parameter list are skipped.
                    if (p != null)
                    {
                        CheckTypeHint(p.TypeHint); // check p.TypeHint class name exists
                    }
                }
            }

            // Runs even when the routine has no parameters. CheckTypeHint returns at once for a
            // null return type.
            CheckTypeHint(routine.ReturnType); // check Return.Type class name exists
        }

        // check classes referenced in type hint exists in the graph
        void CheckTypeHint(TypeRef tref)
        {
            // Primitive types such as int or string name no class, so they need no lookup.
            if (tref == null || tref is PrimitiveTypeRef)
            {
                return;
            }

            // Union and intersection types are checked member by member in CheckMultipleType.
            // Single types, nullable ones included, go to CheckUnknownType.
            if (tref is MultipleTypeRef multi)
            {
                CheckMultipleType(multi);
                return;
            }

            CheckUnknownType(tref);
        }

        /// <summary>
        /// Handling of actual error reporting.
        /// </summary>
        void ReportErrors(ControlFlowGraph cfg)
        {
            // With no handler in the settings, nothing is reported. The errors stay in the node
            // lists.
            var handler = _settings.Handler;
            if (handler == null)
                return;

            var cfgerrors = cfg.ControlFlowErrors;
            var bucketsErrosr = _errorBuckets;

            // The handler is still called, with an empty array, when there are no errors. This
            // tells it the routine was analysed and found clean.
            if (cfgerrors.Length == 0 && bucketsErrosr == null)
            {
                // report nothing, but report analysis was done
                handler.HandleErrors(Routine, CommonError.EmptyArray);
                return;
            }

            // merge errors //
            var errors = new List<CommonError>(cfgerrors);

            // Graph errors come first, then each recorded list in the order AddError or
            // BeginChecks first saw it.
            if (bucketsErrosr != null)
                for (int i = 0; i < bucketsErrosr.Count; i++)
                    errors.AddRange(bucketsErrosr[i]);

            // The routine goes to the handler with the errors, so the handler can place them.
            handler.HandleErrors(Routine, errors);
        }

        #region Visitor overrides

        /// <summary>
        /// The order of steps is: clear and point the sink at the graph, walk the blocks, then run
        /// the routine-level checks and report, but only on the final pass. The visitor's state is
        /// reset every time.
        /// </summary>
        public override void VisitCFG(ControlFlowGraph cfg)
        {
            // gather AST errors
            BeginChecks(cfg, true);

            // The base walk calls VisitCFGBlockInit for each block. That moves the sink onto each
            // block in turn, so errors found in expressions land in the list of their block.
            base.VisitCFG(cfg);

            // When a second pass is needed, the first pass only gathers block errors. Checks and
            // reporting wait for the second pass so errors from a partial analysis are not sent.
            if (Requires2ndPass == false || Is2ndPass)
            {
                // After the walk the sink points at the block it saw last. This moves it back to
                // the graph for the routine-level checks.
                BeginChecks(cfg, false);

                // analyzes
                CheckSignature();
                CheckLabels(cfg);
                CheckVarsUse();
                CheckRoutine();

                ReportErrors(cfg);
            }

            // Runs on every pass, also when reporting was skipped. The next VisitCFG starts with
            // no container and no list of lists.
            Cleanup();
        }

        /// <summary>
        /// Prepares internal state to gather errors related to <paramref name="x"/>.
        /// </summary>
        void BeginChecks(AstNode x, bool clear)
        {
            // From here on every AddError goes to this node until BeginChecks is called again.
            _errorsContainer = x;

            // If the node has no list yet, _lazyErrorsBucket is left null and AddError creates and
            // records one when it first adds an error.
            if (_errorsContainer.TryGetProperty(out _lazyErrorsBucket))
            {
                // clear cached entry
                if (clear)
                {
                    // Clearing empties the list object in place. It is still the property on the
                    // node, so an entry already in _errorBuckets stays valid.
                    _lazyErrorsBucket.Clear(); // clear errors, allow to be re-checked
                }

                // A reused bucket is recorded as well, so ReportErrors merges it with the others.
                if (_errorBuckets == null)
                    _errorBuckets = new List<List<CommonError>>();
                // Contains stops a list from being recorded twice, for example when the graph is
                // picked as container three times in a pass.
                if (!_errorBuckets.Contains(_lazyErrorsBucket))
                    _errorBuckets.Add(_lazyErrorsBucket);
            }
        }

        /// <summary>
        /// Each block gets an empty list before its contents are checked again. Errors from an
        /// earlier pass over the block do not pile up.
        /// </summary>
        protected override void VisitCFGBlockInit(Block x)
        {
            BeginChecks(x, true);
            base.VisitCFGBlockInit(x);
        }

        /// <summary>
        /// Only parenthesised expressions are checked here, and only when the
        /// ReporntUnnecessaryParentheses setting is on.
        /// </summary>
        protected override void HandleEncapsedExpression(EncapsedExpression expr)
        {
            if (_settings.ReporntUnnecessaryParentheses)
            {
                if (expr is EncapsedExpression.ParenthesisExpression x)
                {
                    CheckUnnecessaryParentheses(x);
                }
            }
        }

        /// <summary>
        /// Reports two errors, one on the opening parenthesis and one on the closing one. Both
        /// carry the whole expression span.
        /// </summary>
        void CheckUnnecessaryParentheses(EncapsedExpression.ParenthesisExpression x)
        {
            // Whether the parentheses can be removed depends on the target environment, which is
            // passed in.
            if (x.IsUnnecessary(EnvironmentId))
            {
                var span = x.Span;
                // Slice(0, 1) is the first character, the opening parenthesis, and SliceEnd(1) is
                // the last, the closing one. For `($a)` at offsets 10 to 14 these are 10 to 11 and
                // 13 to 14.
                AddError(new UnnecessaryParenthesesError(span.Slice(0, 1), span));
                AddError(new UnnecessaryParenthesesError(span.SliceEnd(1), span));
            }
        }

        #endregion

        #region Checks

        /// <summary>
        /// Analyzes + operator operation on given expression.
        /// </summary>
        protected override void CheckPlusOperation(TypeRefMask lValType, Text.Span lValSpan, TypeRefMask rValType, Text.Span rValSpan)
        {
            // Plus operator on 2 strings produces an error when strict_type is enabled - use '.' instead 
            if (HasStrictTypes && lValType.IsStringOnly(TypeRefContext) && TypeRefContext.IsString(rValType))
            {
                // The error covers the gap between the two operands, where the `+` is written, and
                // suggests replacing it with the concatenation operator. For `$a + $b` the span
                // runs from just after `$a` to just before `$b`.
                AddError(Err.WrongStringConcat, Text.Span.FromBounds(lValSpan.End, rValSpan.Start)).WithSuggestion(" . ");
            }
        }

        /// <summary>
        /// Checks `new` on types that cannot be created: interfaces, abstract classes, traits and
        /// enums.
        /// </summary>
        protected override void CheckNewEx(ITableType type, TypeRef typeref)
        {
            // A type reference with no qualified name is not checked here.
            if (typeref.QualifiedName.HasValue == false)
            {
                return;
            }

            if (type.IsInterface)
            {
                AddError(Err.InterfaceCreated, typeref.Span, typeref.QualifiedName.ToString());
            }
            else if (type.IsAbstract)
            {
                // `new static` in an abstract class is not reported: at run time static is the
                // concrete subclass.
                if (typeref.IsStatic())
                {
                    // skip this error as it is not an error
                    return;
                }

                AddError(Err.AbstractClassCreated, typeref.Span, typeref.QualifiedName.ToString());
            }
            else if (type.IsTrait)
            {
                // When the type reference is reserved, the header came from the reference itself,
                // so no error is raised. Other traits are reported with the same abstract-class
                // error.
                if (typeref is ReservedTypeRef)
                {
                    // traits header is fetched from the original type ref
                    return;
                }

                AddError(Err.AbstractClassCreated, typeref.Span, typeref.QualifiedName.ToString());
            }
            else if (type.IsEnum)
            {
                AddError(Err.EnumCreated, typeref.Span, typeref.QualifiedName.ToString());
            }
        }

        /// <summary>
        /// Called by the base visitor when the created type has no constructor. Passing any
        /// argument to such a `new` is reported.
        /// </summary>
        protected override void CheckNewExWithoutCtor(ITableType type, TypeRef typeref, CallSignature callsignature)
        {
            if (callsignature.IsEmpty == false)
            {
                AddError(Err.NewArgsWithNoConstructor, typeref.Span, type.QualifiedName.ToString());
            }
        }

        /// <summary>
        /// Only types that carry platform information are checked against the target environment.
        /// Class names used elsewhere go through the same path as function calls.
        /// </summary>
        protected override void CheckTypeUse(ITableType type, Text.Span span, ILangElement typeref)
        {
            if (type is INodePlatform platformInfo)
            {
                CheckTargetEnvironment(this, platformInfo, NodeKind.Class, new QualifiedNameRef(span, type.QualifiedName), typeref);
            }
        }

        /// <summary>
        /// Checks partner environment to use given calleee.
        /// </summary>
        void CheckTargetEnvironment(ICommonErrorSink sink, INodePlatform target, NodeKind kind, QualifiedNameRef fncName, ILangElement element)
        {
            // A null target means there is no platform information to check.
            if (target == null)
            {
                return;
            }

            // The id is copied into a local because CheckTargetPlatform takes it by ref. The field
            // itself is not changed.
            var environmentId = this.EnvironmentId;
            // Returns how the construct stands on the target runtime, together with a version (the
            // one it appeared or was removed in) and the text the construct is known as deprecated
            // under.
            var res = target.CheckTargetPlatform(ref environmentId, out var maxVersion, out var knownAsDeprecated);
            CommonError err;
            switch (res)
            {
                // The construct appears only in a later runtime version than the target. The error
                // gets the version it appears in.
                case TargetPlatformResult.NotSupportedYet:
                    err = AddError(Err.NotYetAvailableConstruct, fncName.Span, kind, fncName.QualifiedName.ToString(), this.EnvironmentId.RuntimeName, SinceVersionString(maxVersion));

                    // If the state says a function of that name exists, for example a user
                    // polyfill, the error drops to a hint.
                    if (kind == NodeKind.Function && this.State.FunctionExists(fncName.QualifiedName.ToString()) == true)
                    {
                        // this function is available as polyfill as well
                        err.WithSeverity(ErrorSeverity.Hint);
                    }
                    else
                    {
                        //  we don't report errors if code is provided variable by PHP version
                        if (maxVersion != null && IsLowerVersionGuard(element, out var lowerVersion, out var upperVersion) && maxVersion <= lowerVersion)
                        {
                            // If the use sits under a guard like `PHP_VERSION_ID >= 80000` and the
                            // construct is available since that version or earlier, the code only
                            // runs where the construct exists. For example, available since 8.0
                            // with a guard for 8.0 gives 8.0 <= 8.0, so the error becomes a hint.
                            err.WithSeverity(ErrorSeverity.Hint);
                        }
                    }

                    break;
                // The construct was removed in the target runtime. The error gives the last
                // version that had it, from RemovedVersionString.
                case TargetPlatformResult.RemovedInPartner:
                    err = AddError(Err.RemovedConstruct, fncName.Span, kind, fncName.QualifiedName.ToString(), this.EnvironmentId.RuntimeName, RemovedVersionString(maxVersion));

                    // This uses the upper bound of the guard, from a condition like `80000 >
                    // PHP_VERSION_ID`. The error drops to a hint when that bound is at or below
                    // the removal version.
                    if (maxVersion != null && IsLowerVersionGuard(element, out var _, out var upperBound) && upperBound <= maxVersion)
                    {
                        err.WithSeverity(ErrorSeverity.Hint);
                    }

                    break;
                // The platform itself marks the construct as deprecated.
                case TargetPlatformResult.DeprecatedInPlatform:
                    // A deprecated constructor used through `new` gets a constructor-specific
                    // error that carries the function entry, in place of the generic one.
                    if (element is NewEx && fncName.QualifiedName.Name.IsConstructName)
                    {
                        if (target is ITableFunction ctor)
                        {
                            AddError(new DeprecatedConstructError(fncName.Span, element, "Constructor", ctor, SinceVersionString(maxVersion)));
                            break;
                        }
                    }
                    AddError(new DeprecatedConstructError(fncName.Span, element, kind, fncName.QualifiedName.ToString(), SinceVersionString(maxVersion)));
                    break;
                // Deprecated through partner metadata, with knownAsDeprecated passed into the
                // error message.
                case TargetPlatformResult.DeprecatedInPartner:
                    // Deprecated code that calls other deprecated code is not reported.
                    if (IsRoutineDeprecated(Routine) == false)
                    {
                        AddError(Err.UserDeprecated, fncName.Span, kind, fncName.QualifiedName.ToString(), knownAsDeprecated);
                    }
                    break;
                case TargetPlatformResult.Ok:
                default:
                    break;
            }
        }

        /// <summary>
        /// Formats a version as major.minor, for example 8.1.2 becomes "8.1". A null version, or a
        /// major version of zero or less, gives an empty string.
        /// </summary>
        static string SinceVersionString(Version version)
        {
            if (version == null || version.Major <= 0)
            {
                return string.Empty; // it is available since the beggining
            }
            else
            {
                return version.ToString(2);
            }
        }

        /// <summary>
        /// A two-part version with minor 0, such as 7.0, has Build equal to -1 and prints as just
        /// "7". Any other version prints in full, for example "7.4", or "7.0.0" when a build part
        /// is present.
        /// </summary>
        static string RemovedVersionString(Version maxVersion)
        {
            if (maxVersion == null)
                return string.Empty;    // either not supported or removed at the beginning

            if (maxVersion.Minor == 0 && maxVersion.Major != 0 && maxVersion.Build == -1)
                return maxVersion.Major.ToString();  // PHP <= ${maxVersion.Major}

            // specific minor version:
            return maxVersion.ToString();
        }

        /// <summary>
        /// Only runs for accesses that need a reference. A reference to something that cannot be
        /// referenced is reported with one of two errors, depending on whether it is the right side
        /// of an assignment.
        /// </summary>
        protected override void CheckCannotPassByRef(ICommonErrorSink sink, IExpression expression, AnalysisVisitor.Access access)
        {
            // passed by ref is not expression or by-ref function call is passed as an expression:
            if (access.IsEnsureRef)
            {
                // do not report by ref error when assingment to function call
                // e.g. function &func() { return $x; } func() = 0;
                if (expression.ContainingElement is IAssignmentEx assEx && assEx.RValue == expression)
                {
                    // The right side of an assignment here is a call result that cannot be taken
                    // by reference, such as `f() = 0` with a by-ref function.
                    var err = Err.ShouldntBeAssignedByRef;
                    // Indirect calls through a variable are skipped, because the callee cannot be
                    // known here.
                    if (expression is IndirectFcnCall _)
                    {
                        // skip for indirect function call
                        // e.g. var func = function &() { return $x; }; $func() = 0;
                        return;
                    }
                    sink.AddError(err, expression.Span);
                }
                else
                {
                    // Any other non-referenceable expression in a by-ref place, such as a literal
                    // passed to a by-ref parameter, gets the generic error.
                    sink.AddError(Err.CannotPassByRef, expression.Span);
                }
            }
        }

        /// <summary>
        /// The base visitor calls this only for arguments that have a name, so GetValueOrDefault
        /// just reads the name span and text.
        /// </summary>
        protected override void CheckUnknownNamedParam(ICommonErrorSink sink, ActualParam p)
        {
            sink.AddError(Err.UnknownNamedParam, p.Name.GetValueOrDefault().Span, p.Name.GetValueOrDefault().Name.Value);
        }

        protected override void CheckNamedParamOverride(ICommonErrorSink sink, ActualParam p)
        {
            sink.AddError(Err.NamedParamOverwrites, p.Span, p.Name.Value.Name.Value);
        }

        protected override void CheckPositionalParamAfterNamed(ICommonErrorSink sink, ActualParam p)
        {
            sink.AddError(Err.PositionalParamAfterNamed, p.Span);
        }

        /// <summary>
        /// Every checked call goes through two checks: whether the callee is available on the
        /// target platform, and the argument rules for well-known functions.
        /// </summary>
        protected override void CheckCallSignature(ICommonErrorSink sink, FunctionCallContext callCtx, QualifiedNameRef fncName, IExpression element)
        {
            CheckTargetEnvironment(sink, callCtx.Function as INodePlatform, NodeKind.Function, fncName, element);
            CheckCallSignature_WellKnown(sink, callCtx.Function, fncName, callCtx);
        }

        /// <summary>
        /// Checks the arguments of well-known functions: the literal pattern of the <c>preg_*</c> functions must have its delimiters and known modifiers.
        /// </summary>
        void CheckCallSignature_WellKnown(ICommonErrorSink sink, ITableFunction function, QualifiedNameRef fncName, FunctionCallContext callCtx)
        {
            // The short name is matched without regard to case, since PHP function names are not
            // case-sensitive.
            var name = fncName.QualifiedName.Name.Value;
            // Only the preg_ family is checked. preg_quote, preg_last_error and
            // preg_last_error_msg are left out; the first does not take a pattern as its first
            // argument, and the last two take no arguments.
            if (name == null || !name.StartsWith("preg_", StringComparison.OrdinalIgnoreCase) || name.Equals("preg_quote", StringComparison.OrdinalIgnoreCase) || name.Equals("preg_last_error", StringComparison.OrdinalIgnoreCase) || name.Equals("preg_last_error_msg", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only a string literal passed as the first positional argument is checked. Variables
            // and named arguments are not looked at.
            if (callCtx.Parameters.Length != 0 && callCtx.Parameters[0].Expression is StringLiteral pattern && !callCtx.Parameters[0].IsNamedArgument &&
                TryGetPCREPatternError(pattern.Value, out var message, out var offset))
            {
                sink.Add(new PCREPatternError(pattern.Span, message, offset));
            }
        }

        /// <summary>
        /// Finds what PHP reports for a pattern: a missing or alphanumeric delimiter, no ending delimiter, an unknown modifier.
        /// </summary>
        static bool TryGetPCREPatternError(string pattern, out string message, out int? offset)
        {
            // Leading whitespace is skipped before looking for the delimiter. For "  /a/" the
            // delimiter is the '/' at offset 2.
            var start = 0;
            while (start < pattern.Length && char.IsWhiteSpace(pattern[start])) start++;

            // A pattern that is empty or only whitespace has no delimiter. The error has no offset
            // because there is no character to point at.
            if (start >= pattern.Length)
            {
                message = "Empty regular expression";
                offset = null;
                return true;
            }

            // The first character after the whitespace is the opening delimiter. Letters, digits
            // and backslash cannot be delimiters.
            var delimiter = pattern[start];
            if (char.IsLetterOrDigit(delimiter) || delimiter == '\\')
            {
                message = "Delimiter must not be alphanumeric or backslash";
                offset = start;
                return true;
            }

            // Opening brackets ( [ { < close with their pair. Any other delimiter closes with
            // itself.
            var closing = delimiter == '(' ? ')' : delimiter == '[' ? ']' : delimiter == '{' ? '}' : delimiter == '<' ? '>' : delimiter;
            // Depth counts nested opening brackets, so "(a(b))x" closes at the second ')', offset
            // 5, and not at the first one.
            var depth = 1;
            var end = -1;
            // Scans from the character after the opening delimiter until depth falls back to zero.
            for (int i = start + 1; i < pattern.Length; i++)
            {
                var c = pattern[i];
                if (c == '\\')
                {
                    // A backslash escapes the next character. Skipping it means an escaped
                    // delimiter such as "\/" does not end the pattern.
                    i++;
                }
                else if (c == closing && --depth == 0)
                {
                    end = i;
                    break;
                }
                else if (c == delimiter && closing != delimiter)
                {
                    // Nesting only counts when the opening and closing delimiters differ. With '/'
                    // on both ends the first unescaped '/' always closes.
                    depth++;
                }
            }

            // No closing delimiter was found. The message differs for matching pairs and for a
            // single repeated delimiter, and no offset is given.
            if (end < 0)
            {
                message = closing == delimiter
                    ? $"No ending delimiter '{delimiter}' found"
                    : $"No ending matching delimiter '{closing}' found";
                offset = null;
                return true;
            }

            // Every character after the closing delimiter must be an accepted modifier, whitespace
            // or a line break. For "/abc/iz", 'i' passes and 'z' at offset 6 is reported.
            for (int i = end + 1; i < pattern.Length; i++)
            {
                if ("imsxuADSUXJn\r\n ".IndexOf(pattern[i]) < 0)
                {
                    message = $"Unknown modifier '{pattern[i]}'";
                    offset = i;
                    return true;
                }
            }

            message = null;
            offset = null;
            return false;
        }

        /// <summary>
        /// Turns the bit mask of missing parameters, where bit i is the parameter at index i, into
        /// one text. A single missing parameter is named, and runs of missing parameters become
        /// ranges.
        /// </summary>
        protected override void CheckMissingMandatoryParam(ICommonErrorSink sink, ITableFunction function, QualifiedNameRef fncName, ulong missingMask)
        {
            // Null until the first run is found, so no leading comma is written.
            string missingoptional = null;
            // picks all bits set in missingMask, <@i..@bit> are missing
            for (int i = 0; ((1UL << i) <= missingMask); i++)
            {
                if ((missingMask & (1UL << i)) != 0)
                {
                    // The loop stops once 1 << i is greater than the mask, since no set bit can be
                    // left. Inside, i moves to the end of a run of set bits. Mask 13 (binary 1101)
                    // gives runs 0 and 2..3.
                    int first_missing_bitindex = i;
                    while ((missingMask & (1UL << (i + 1))) != 0) i++;  // skip following consecutive 1's in mask
                    string param_text;

                    // A run of one parameter prints its 1-based position, replaced by $name when
                    // the function node knows the name. Bit 0 gives "1" or, for example, "$a".
                    if (first_missing_bitindex == i)  // only one parameter
                    {
                        param_text = (first_missing_bitindex + 1).ToString();

                        // determine parameter name, if possible
                        if (function is IFunctionNode x)
                        {
                            var pname = x.GetParameterName(first_missing_bitindex);
                            if (pname != null)
                                param_text = "$" + pname;
                        }
                    }
                    else // more following parameters are missing
                    {
                        // A longer run prints as a 1-based range, so bits 2 and 3 give "3..4".
                        // Mask 13 ends as "1,3..4".
                        param_text = string.Format("{0}..{1}", first_missing_bitindex + 1, i + 1);
                    }

                    missingoptional = missingoptional == null ? param_text : missingoptional + "," + param_text;
                }
            }

            sink.AddError(Err.MandatoryParametersMissing, fncName.Span, missingoptional, fncName.ToString());
        }

        /// <summary>
        /// Reports arguments past the declared parameter count. It skips functions that take extra
        /// arguments through a variadic last parameter or a doc comment array.
        /// </summary>
        protected override void CheckTooManyArgs(ICommonErrorSink sink, FunctionCallContext callCtx, QualifiedNameRef fncName)
        {
            int expected = callCtx.Function.ParamsCount;
            var args = callCtx.Parameters;
            int count = args.GetParamsCount();
            // Extra arguments are counted with GetParamsCount, not the raw length.
            if (count > expected)
            {
                // ignore if last parameter is variadic:
                if (expected != 0 && callCtx.Function.IsParamVariadic(expected - 1))
                    return;

                // expected function accepts unspecified amount of arguments:
                if (expected != 0 && callCtx.Function is INodeFromDocComment && 
                    TypeRefContext.IsArray(callCtx.Function.GetExpectedParamType(TypeRefContext, expected - 1, callCtx)))
                    return;

                // The error covers the arguments from the first extra one to the last. For f(1, 2,
                // 3) with one parameter, it covers "2, 3".
                var span = Text.Span.Combine(args[expected].Span, args[count - 1].Span);
                // if expected == 0: take span of the first argument
                // else take from end of previous argument
                var suggestionSpan = expected == 0
                    ? span.Start
                    : args[expected - 1].Span.End;

                // The suggestion span starts at the end of the last accepted argument, so removing
                // it also removes the comma before the extras: ", 2, 3". With no parameters it
                // starts at the first argument.
                sink.Add(new TooManyArgsError(span, Text.Span.FromBounds(suggestionSpan, span.End),
                    fncName.QualifiedName, callCtx.Function.ParamsCount, callCtx.Parameters.GetParamsCount()));
            }
        }

        /// <summary>
        /// Hands off to the private method. The override only forwards.
        /// </summary>
        protected override void CheckParameterUse(ICommonErrorSink sink, FunctionCallContext fncCall, QualifiedName fncName, int pIndex, IExpression actualExpr, TypeRefMask actual, Text.Span actualSpan)
        {
            CheckParameterUseInternal(sink, fncCall, fncName, pIndex, actualExpr, actual, actualSpan);
        }

        void CheckParameterUseInternal(ICommonErrorSink sink, FunctionCallContext fncCall, QualifiedName fncName, int pIndex, IExpression actualExpr, TypeRefMask actual, Text.Span actualSpan)
        {
            // Arguments whose type is void or any are not checked, since there is nothing to
            // compare.
            if (!actual.IsVoidOrAnyType)
            {
                // gets corresponding function parameter type
                TypeRefMask expected = fncCall.Function.GetExpectedParamType(TypeRefContext, pIndex, fncCall);

                // if one of the possible types for the argument matches the expected type, it is OK
                if (!expected.IsAssignableFrom(actual, TypeRefContext, ClassGraph, this._settings.HasStrictTypes) && !expected.IsVoid)
                {
                    // error:
                    // if we are not strict
                    // we allow implicit converion of string to double or int
                    if (!this._settings.HasStrictTypes &&
                        TypeRefContext.IsString(actual) && TypeRefContext.IsNumber(expected))
                    {
                        // report error only when we are sure the param-value will be converted to number
                        if (actualExpr.TryGetValue(out var literalObj) &&
                            literalObj is string literalStr &&
                            TypeHelpers.IsNumber(literalStr, out var _, out var _) == false)
                        { } // report error ...
                        else
                        {
                            // error was not reported
                            return;
                        }
                    }

                    // The parameter number is 1-based. Both types are written through the type
                    // context so their names match the routine's other errors.
                    sink.AddError(Err.ParameterTypeMismatch, actualSpan,
                        (pIndex + 1).ToString(), // order in the signature
                        fncName.ToString(), // in the name of routine
                        TypeRefContext.ToString(expected),
                        TypeRefContext.ToString(actual)
                        );
                }
            }
        }

        /// <summary>
        /// Literal HTML output in a template is not checked. Only explicit echo arguments are.
        /// </summary>
        protected override void CheckEchoStmt(EchoStmt echo)
        {
            if (echo.IsHtmlCode == false)
            {
                // check arguments are semantically convertible to string

                int index = -1;
                // Index counts every parameter, including ones that are not expressions, so the
                // number in the message matches the argument's position.
                foreach (var p in echo.Parameters)
                {
                    index++;

                    // Parameters that are not Expression nodes are skipped, but they still take a
                    // position.
                    if (p is not Expression pexpression) continue;

                    TypeRefMask t = pexpression.TypeInfoValue;
                    // Void, numbers, types that fit into a string, null and type arguments are all
                    // accepted. Anything else, such as an array, is reported as an echo argument
                    // type mismatch.
                    if (!t.IsVoid && !TypeRefContext.IsNumber(t) &&
                        !TypeHelpers.IsAssignableFrom(TypeRefContext.GetStringTypeMask(), t, TypeRefContext, ClassGraph, this._settings.HasStrictTypes) &&
                        !TypeRefContext.IsNull(t) &&  // has no effect; error is reported in SimpleVarUse
                        !TypeRefContext.IsTypeArgument(t) // error is reported by TypeInferer
                        )
                    {
                        AddError(Err.ParameterTypeMismatch, pexpression.Span,         // span
                            Text.TextUtils.GetNumeral(index + 1),                   // order in the signature
                            "echo",                                              // name of the routine
                            "string",                                            // expected type
                            TypeRefContext.ToString(t));                            // given type
                    }
                }
            }
        }

        /// <summary>
        /// Called by the base visitor for each index expression. Checks the key type against the
        /// kind of container it is used on.
        /// </summary>
        protected override void CheckArrayIndex(Expression indexExpr)
        {
            // checks expression type of array index

            if (indexExpr == null)
                return;

            // Type-argument constraints are applied first, so a generic key is checked by its
            // bound.
            TypeRefMask ttype = TypeRefContext.WithTypeArgumentsConstraints(indexExpr.TypeInfoValue, false);

            // Mixed keys pass. A void key that is not uninitialized means the type is unknown, so
            // it passes too.
            if (IsMixed(ttype) || (ttype.IsVoid && !ttype.IsUninitialized))
            {
                // void: type is not known, extended with ^
                return;
            }

            // gets wrapping array use expression
            if (indexExpr.ContainingElement is ItemUse item)
            {
                // The container's type decides the rule. Any-type containers are not checked.
                TypeRefMask arrtype = item.Array.TypeInfoValue;

                if (arrtype.IsAnyType)
                {
                    return;
                }

                // SplObjectStorage is keyed by objects, so any non-object key is reported against
                // object.
                if (IsAssignableFrom(NameUtils.SpecialNames.SplObjectStorage, arrtype))
                {
                    if (!this.TypeRefContext.IsObject(ttype))
                    {
                        AddError(Err.ArrayIndexTypeMismatch, indexExpr.Span, TypeRefContext.ToString(ttype), QualifiedName.Object.ToString());
                    }
                }
                else
                {
                    // Containers that implement ArrayAccess take any key. Arrays take only valid
                    // array key types, and other keys are reported against "int or string".
                    if (IsAssignableFrom(NameUtils.SpecialNames.ArrayAccess, arrtype) == false && this.TypeRefContext.IsArrayKey(ttype) == false)
                    {
                        var err = AddError(Err.ArrayIndexTypeMismatch, indexExpr.Span, this.TypeRefContext.ToString(ttype), "int or string");
                        // A cast to string is suggested only when the error was kept, the key is a
                        // plain local variable, and its type converts to string implicitly. For
                        // example, `$a[$obj]` suggests `(string)$obj`.
                        if (err != null && 
                            indexExpr.IsLocalVarUse(out var varUse) && 
                            ttype.IsImplicitConversionToString(this.TypeRefContext, this.ClassGraph)
                            )
                        {
                            err.WithSuggestion("(string)$" + varUse.VarName.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks that an expression used with array syntax can be indexed. Object parts and scalar
        /// parts of its type get separate errors.
        /// </summary>
        protected override void CheckArrayUse(Expression expr, AnalysisVisitor.Access access)
        {
            var ttype = this.TypeRefContext.WithTypeArgumentsConstraints(expr.TypeInfoValue, false);

            // Accesses that create an array, existence checks, and types that already allow array
            // access are not reported.
            if (!access.IsEnsureArray && !access.IsCheck && !TypeHelpers.HasArrayAccess(ttype, TypeRefContext, ClassGraph))
            {
                TypeRefMask objectAccessTypes = TypeRefContext.GetObjectsFromMask(ttype);
                // Object types are handled first. Once an object error is raised the method
                // returns, so scalar parts of the same union are not reported.
                if (objectAccessTypes != 0)
                {
                    // Unknown objects pass, because the class may implement array access.
                    if (TypeRefContext.IsAnObject(objectAccessTypes))
                    {
                        return;
                    }

                    // Objects of the FFI CData type allow index syntax, so they are left out.
                    if (TypeRefContext.GetTypes(objectAccessTypes).Any(NameUtils.SpecialNames.FFI_CData))
                    {
                        return;
                    }

                    // Only the object part of the type appears in the message.
                    AddError(Err.ObjectUsedAsArray, expr.Span, TypeRefContext.ToString(objectAccessTypes));
                    return;
                }

                // Whatever is left after removing objects, such as int or bool, is reported as a
                // scalar used as an array. Null is part of this.
                TypeRefMask nonObjectAccessTypes = ttype & (~objectAccessTypes);
                if ((!nonObjectAccessTypes.IsVoid))
                {
                    AddError(Err.ScalarUsedAsArray, expr.Span, TypeRefContext.ToString(nonObjectAccessTypes));
                }
            }
        }

        /// <summary>
        /// Checks foreach: the value variable must not be the enumerated expression itself, and the
        /// expression must be something foreach accepts.
        /// </summary>
        protected override void CheckForeach(Expression enumeree, ForeachVar keyVariable, ForeachVar valueVariable)
        {
            // check if enumeree is not the same variable as value var
            if (SemanticEqualityExtensions.IsSame(enumeree, valueVariable?.Target))
            {
                AddError(Err.EnumereeUsedAsValue, valueVariable.Span);
            }

            // Unlike CheckArrayUse, the object and scalar parts can both be reported for the same
            // expression.
            if (!TypeHelpers.IsForeachable(enumeree.TypeInfoValue, this.TypeRefContext, this.ClassGraph))
            {
                TypeRefMask objectAccessTypes = this.TypeRefContext.GetObjectsFromMask(enumeree.TypeInfoValue);
                if (objectAccessTypes != 0)
                {
                    AddError(Err.ObjectUsedAsArray, enumeree.Span, this.TypeRefContext.ToString(objectAccessTypes));
                }

                // The scalar part is whatever the enumeree's type holds besides objects.
                TypeRefMask nonObjectAccessTypes = enumeree.TypeInfoValue & (~objectAccessTypes);
                if (!nonObjectAccessTypes.IsVoid)
                    AddError(Err.ScalarUsedAsArray, enumeree.Span, this.TypeRefContext.ToString(nonObjectAccessTypes));
            }
        }

        /// <summary>
        /// Argument unpacking with `...` needs an array or a Traversable. Type-argument constraints
        /// are replaced before the check.
        /// </summary>
        protected override void CheckArgumentUnpack(ICommonErrorSink sink, Expression expr)
        {
            TypeRefMask type = this.TypeRefContext.ReplaceTypeArgumentsConstraints(expr.TypeInfoValue, false);

            if (!TypeHelpers.IsTraversable(type, this.TypeRefContext, this.ClassGraph))
            {
                sink.AddError(Err.NonTraversableUnpacked, expr.Span, this.TypeRefContext.ToString(type));
            }
        }

        /// <summary>
        /// Handles reads and writes of simple variables: $this in the wrong place, uninitialized
        /// reads, writes to $this, and $GLOBALS.
        /// </summary>
        protected override void CheckLocalVarAccess(Syntax.Ast.DirectVarUse varuse, AnalysisVisitor.Access access)
        {
            // Variables reached through another expression are not locals of this routine, so they
            // are skipped.
            if (varuse.IsMemberOf != null)
                return;

            // Reads of $this and reads of other variables follow different rules; writes are
            // checked in the else-if below.
            if (access.IsRead)
            {
                if (varuse.VarName.IsThisVariableName)
                {
                    bool thisOutsideObject = false;

                    // check $this is within method body
                    if (Routine.Element is MethodDecl method)
                    {
                        // In a method or closure, $this is wrong only when the method or closure
                        // is static.
                        thisOutsideObject = method.Modifiers.IsStatic();
                    }
                    else if (Routine.Element is LambdaFunctionExpr lambda)
                    {
                        thisOutsideObject = lambda.Modifiers.IsStatic();
                    }
                    else if (Routine.Element is GlobalCode global)
                    {
                        // $this used within closure bind to type...
                        if (varuse.ContainingElement is Syntax.Ast.InstanceOfEx || varuse.ContainingElement is BinaryEx)
                        {
                            // skip, used within expression like
                            // $foo instanceof self ?? is_callable($this, '__invoke')
                        }
                        else
                        {
                            // check it happens within .php selt-implementation file, not in blade templates
                            if (!global.ContainingSourceUnit.FilePath.EndsWith(".html.php", StringComparison.Ordinal) &&
                                !global.ContainingSourceUnit.FilePath.EndsWith(".blade.php", StringComparison.Ordinal) &&
                                global.ContainingSourceUnit.FilePath.EndsWith(".php", StringComparison.Ordinal))
                            {
                                // In a plain .php file, not a .html.php or .blade.php template,
                                // $this at global scope is reported unless its inferred type is a
                                // known object. Any, void, or only unknown objects are reported.
                                var thisVarType = _state.GetVarType(varuse.VarName);
                                // A known object type for $this in global code means something
                                // bound it, so no error is raised.
                                if (thisVarType.IsAnyType || thisVarType.IsVoid || (TypeRefContext.IsAnObject(thisVarType) && !TypeRefContext.IsObject(thisVarType)))
                                {
                                    AddError(Err.ThisInGlobalCode, varuse.NameSpan);
                                }
                            }
                        }
                    }
                    else if (Routine.Element is TypeDecl _ || Routine.Element is PropertyHookDecl)
                    {
                        // constant initializers
                        // property hook params
                    }
                    else
                    {
                        // Any other kind of routine element cannot have $this.
                        thisOutsideObject = true;
                    }

                    if (thisOutsideObject)
                    {
                        AddError(Err.ThisOutsideObject, varuse.NameSpan);
                    }
                }
                else
                {
                    // Variable - warning if not declared
                    int varuseIndex = this.State.Common.GetVarIndex(varuse.VarName);
                    // A variable missing from the state's table has index -1 and counts as
                    // uninitialized.
                    bool initialized = varuseIndex >= 0 && this.State.IsVarInitialized(varuseIndex);

                    // report uninitialized variable use
                    if (!access.IsCheck && !access.IsEnsureArray && !access.IsEnsureRef) // reference to variable is ok (by-ref function argumnet)
                    {
                        // Existence checks, array creation and by-ref uses may touch an unset
                        // variable legally, so only other reads are reported.
                        if (!initialized)
                            AddError(Err.UninitializedVarUse, varuse.NameSpan, varuse.VarName.Value);
                    }
                }
            }
            else if (access.IsWrite)
            {
                // Assigning to $this is always reported, whatever the routine.
                if (varuse.VarName.IsThisVariableName)
                    AddError(Err.CannotReassignThis, varuse.NameSpan);
            }

            // report error when using 'globals' variable
            if (varuse.VarName.Equals("GLOBALS"))
            {
                // $GLOBALS is checked whatever the access, read or write.
                this.CheckGlobalsVarAccess(varuse, access);
            }
        }

        /// <summary>
        /// Checks a variable a closure captures with `use`. Capturing by value needs the variable
        /// to be set at that point.
        /// </summary>
        protected override void CheckUseVar(FormalParam fp)
        {
            // By-reference captures are not checked: they may create the variable.
            if (!fp.PassedByRef)
            {
                int varuseIndex = this.State.Common.GetVarIndex(fp.Name.Name);
                bool initialized = varuseIndex >= 0 && this.State.IsVarInitialized(varuseIndex);

                if (!initialized)
                {
                    AddError(Err.UninitializedVarUse, fp.Name.Span, fp.Name.Name.Value);
                }
            }
        }

        /// <summary>
        /// instanceof with a trait name is reported, because traits are not types an object can be
        /// an instance of.
        /// </summary>
        protected override void CheckInstanceOfEx(InstanceOfEx x)
        {
            if (x.ClassNameRef is INamedTypeRef typeref)
            {
                var cref = this.ClassGraph[typeref.ClassName];
                if (cref.IsTrait)
                {
                    // cannot use traits "instanceof"
                    AddError(Err.InstanceOfTrait, typeref.Span, typeref.ClassName.ToString());
                }
            }
        }

        /// <summary>
        /// Reports writes, unset, and references to $GLOBALS. Only done for PHP targets of version
        /// 8.1 or newer; an unknown version is skipped.
        /// </summary>
        void CheckGlobalsVarAccess(Syntax.Ast.DirectVarUse varuse, AnalysisVisitor.Access access)
        {
            var version = this.EnvironmentId.RuntimeVersion;
            // A null runtime version counts as unknown, and no error is raised.
            if (version == null || version < WellKnown._version_81 || !this.EnvironmentId.IsPhp)
            {
                return;
            }

            // Writes such as `$GLOBALS['x'] = 1`, and unset($GLOBALS), are both reported as
            // writing to GLOBALS.
            if (access.IsWrite)
            {
                this.AddError(Err.WritingToGlobals, varuse.NameSpan);
                return;
            }

            if (varuse.ContainingElement is UnsetStmt)
            {
                this.AddError(Err.WritingToGlobals, varuse.NameSpan);
                return;
            }

            // Only taking a reference to $GLOBALS on the right side counts here; the containing
            // assignment's RValue must be this very use.
            if (varuse.ContainingElement is RefAssignEx refassign && refassign.RValue == varuse)
            {
                // $x = &$GLOBALS['var'];
                this.AddError(Err.ReferencingGlobals, varuse.NameSpan);
                return;
            }

            // `global $GLOBALS;` also binds a reference and is reported the same way.
            if (varuse.ContainingElement is GlobalStmt)
            {
                // global $GLOBALS;
                this.AddError(Err.ReferencingGlobals, varuse.NameSpan);
            }
        }

        /// <summary>
        /// Gets the name and its span from a direct function call or a static method call. Other
        /// calls, including indirect ones and null, give false and a default name.
        /// </summary>
        private static bool TryGetFunctionName(FunctionCall call, out NameRef name)
        {
            if (call is DirectFcnCall dfcall)
            {
                name = new NameRef(dfcall.NameSpan, dfcall.FullName.Name.QualifiedName.Name);
                return true;
            }
            else if (call is DirectStMtdCall mcall)
            {
                name = mcall.MethodName;
                return true;
            }

            name = default;
            return false;
        }

        /// <summary>
        /// Checks two things in an assignment: storing the result of a function that returns void,
        /// and assigning a variable to itself by reference.
        /// </summary>
        protected override void CheckAssignment(VarLikeConstructUse lValue, Expression rValue, Operations op)
        {
            // Void results are reported only when the right side is a named call, so the error can
            // sit on the function name.
            if (((TypeRefMask)rValue.TypeInfoValue).IsVoid && TryGetFunctionName(rValue as FunctionCall, out var fnName))
            {
                AddError(Err.VoidAssigned, fnName.Span, fnName.Name.Value);
            }

            // `$a = &$a` is found by comparing the two sides for semantic sameness. The error
            // covers both sides.
            if (op == Operations.AssignRef && SemanticEqualityExtensions.IsSame(lValue, rValue))
            {
                AddError(Err.AssignToSame, Span.Combine(lValue.Span, rValue.Span));
            }
        }

        /// <summary>
        /// Check the types in the multiple type reference.
        /// </summary>
        protected void CheckMultipleType(MultipleTypeRef tref)
        {
            // Checks each member of a union or intersection, then checks intersection-only rules.
            var types = tref.MultipleTypes;
            // check classes
            foreach (var t in types)
            {
                // null, false and true in a union are pseudo types with no class, so no lookup is
                // done for them.
                if (t.IsNullPseudoType() == false && t.IsFalsePseudoType() == false && t.IsTruePseudoType() == false)
                {
                    if (t is INamedTypeRef)
                    {
                        CheckUnknownType(t);
                    }
                }
            }

            // check intersection types
            if (tref is IntersectionTypeRef)
            {
                // Traits cannot be intersection members. Each named member that is a trait is
                // reported on its own span.
                for (int i = 0; i < types.Count; i++)
                {
                    if (types[i] is INamedTypeRef named)
                    {
                        var cref = this.ClassGraph[named.ClassName];
                        if (cref.IsTrait)
                        {
                            AddError(Err.CannotBeUsedAsIntersectionType.At(named.Span, named));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check the type refernce name represents existing unknown.
        /// If not derives the Err.UnknownClass.
        /// </summary>
        protected void CheckUnknownType(TypeRef tref)
        {
            // Looks up named types in the class graph and unwraps nullable types by recursion.
            // Other kinds of type reference are ignored.
            if (tref is INamedTypeRef named)
            {
                var cref = this.ClassGraph[named.ClassName];
                if (!cref.Exists)
                {
                    CheckUnknownTypeUse(named.ClassName, tref.Span, tref);
                }
            }
            else if (tref is NullableTypeRef nullable)
            {
                CheckUnknownType(nullable.TargetType);
            }
        }

        /// <summary>
        /// Reports a class name that cannot be resolved. Only done when ReportUnknown is on, and
        /// only for named type references.
        /// </summary>
        protected override void CheckUnknownTypeUse(QualifiedName qname, Text.Span span, TypeRef tref)
        {
            if (this._settings.ReportUnknown)
            {
                if (tref is INamedTypeRef)
                {
                    // do not report errors for reserved class names
                    if (tref is TranslatedTypeRef ttref && ttref.OriginalType is ReservedTypeRef)
                    {
                        return;
                    }

                    // The error is created before its severity is decided, so the code below can
                    // make it a hint.
                    var err = AddError(new UnknownTypeError(span, (INamedTypeRef)tref));

                    // lower severity based on other checks conditions
                    if (this.State.ClassExists(qname.ToString()) == true ||
                        (((tref as ILangElement)?.ContainingElement as PseudoClassConstUse)?.ContainingElement as IExpression).IsFunctionCall(NameUtils.SpecialNames.class_exists, out var _))
                    {
                        // we are able to resolve something or the developer has checked the value explicitly
                        err.WithSeverity(ErrorSeverity.Hint);
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether an unknown method or property on a type is worth an error. It avoids
        /// noise from unknown, mixed or partly known class hierarchies.
        /// </summary>
        private bool IsUnknownMemberWorthReporting(TypeRefMask ofType)
        {
            // do not report "any" and "void" types
            var objects = TypeRefContext.GetObjectsFromMask(ofType);
            // With no object part, or only mixed objects, there is no class to look the member up
            // on.
            if (objects.IsVoid || TypeRefContext.IsMixed(objects))
            {
                return false;
            }
            else
            {
                // if current class has base type, that is missing, do not report
                if (TypeRefContext.IsThisType(this.Routine, objects))
                {
                    // For $this inside a class whose base class is missing from the graph, the
                    // member may be declared in that base class, so nothing is reported.
                    var classDecl = this.Routine!.TypeCtx;
                    if (classDecl.BaseClass != null && ClassGraph[classDecl.BaseClass.ClassName].Exists == false)
                    {
                        return false;
                    }
                    // Classes whose member attributes are marked magic can answer any member name,
                    // so nothing is reported for them either.
                    if (this.Routine?.TypeCtx != null && this.Routine.TypeCtx.MemberAttributes.IsMagic())
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A zero ofType means a plain function call. Any other ofType is the object type a method
        /// is called on.
        /// </summary>
        protected override void CheckUnknownFunctionCall(TranslatedQualifiedName name, TypeRefMask ofType)
        {
            if (this._settings.ReportUnknown)
            {
                // resolve:
                if (ofType == 0)
                {
                    // function
                    if (this.State.FunctionExists(name.OriginalName.ToString()) == true)
                    {
                        // skip - FunctionSignatureChecker handles this
                        return;
                    }

                    if (!_settings.ReportUndefinedFunction)
                    {
                        return;
                    }

                    // report error:
                    var err = AddError(new UnknownFunctionError(name, null));
                    // For an unqualified name inside a class, if a method of that name exists on
                    // the current class, the suggestion is `self::name` for a static method or
                    // `$this->name` for an instance one.
                    if (Routine.TypeCtx != null && name.OriginalName.IsSimpleName && !name.OriginalName.IsFullyQualifiedName)
                    {
                        var thisClass = this.ClassGraph[this.Routine.TypeCtx.QualifiedName];
                        var m = thisClass.GetMethod(name.OriginalName.Name, false, this.ClassGraph);
                        if (m.HasValue && m.Member is ITableTypeMember member)
                        {
                            err.Suggestion = (member.MemberAttributes.IsStatic() ? "self::" : "$this->") + name.OriginalName.Name.Value;
                        }
                    }
                }
                else
                {
                    // we need to check the method exists

                    if (IsUnknownMemberWorthReporting(ofType))
                    {
                        // Reported only when the state does not confirm the method exists. A null
                        // result from MethodExists counts as false.
                        if (!this.State.MethodExists(ofType, name.OriginalName.Name.Value).GetValueOrDefault())
                        {
                            AddError(Err.UnknownMethod, name.Span, TypeRefContext.ToString(TypeRefContext.GetObjectsFromMask(ofType)), name.Name.QualifiedName.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports a method call that resolves only through __call on an object type. The message
        /// names the called method, the class declaring the magic method, and the magic method
        /// itself.
        /// </summary>
        protected override void CheckMethodCalledViaMagic(NameRef name, TypeRefMask ofType, Helpers.PhpMemberResolution.ResolvedMember<ITableFunction> __call)
        {
            if (__call.HasValue && this.TypeRefContext.IsObject(ofType, out var objectAccessTypes))
            {
                this.AddError(Err.MethodCalledViaMagic, name.Span,
                    TypeRefContext.ToString(objectAccessTypes, true, false, false, TypeRefContext.NullTypeSyntax.Suffix, null, TypeRefContext.QualifiedNameToStringType.NameOnly),
                    name.Name.Value, __call.DeclaringClass.QualifiedName.Name.Value, __call.Member.QualifiedName.Name.Value);
            }
        }

        /// <summary>
        /// Reports constants that cannot be resolved. A null ofTypeRef means a global constant,
        /// otherwise a class constant on the given type.
        /// </summary>
        protected override void CheckUnknownConstantUse(QualifiedName name, Text.Span span, TypeRef ofTypeRef)
        {
            if (!this._settings.ReportUnknown) return;

            if (ofTypeRef == null)
            {
                if (this.State.ConstantExists(name.ToString()) == true)
                {
                    // do not report errors for constant existence predicate
                    // skip - ConstantChecker handles this
                    return;
                }

                // The error may be null when no container is set, so the suggestion below is added
                // only to a kept error.
                var err = AddError(Err.UnknownConst, span, name.ToString());

                if (err != null)
                {
                    // some constants looks like variable accesses
                    // e.g. ACTIVE when "$ACTIVE" is declared in scope
                    if (name.IsSimpleName && this.State != null)
                    {
                        // When a local variable of the same name exists, `$NAME` is suggested,
                        // since a missing dollar sign is the likely cause.
                        if (this.State.Common.GetVarIndex(new VariableName(name.Name.Value)) >= 0)
                        {
                            err.Suggestion = "$" + name.Name.Value;
                        }
                    }
                }
            }
            else
            {
                // type name is qualified
                if (ofTypeRef is INamedTypeRef typeref)
                {
                    var err = AddError(Err.UnknownClassConst, span, ofTypeRef.QualifiedName.ToString(), name.ToString());
                }
            }
        }

        /// <summary>
        /// Reports a class constant reached through a named class other than the one that declares
        /// it. A fix is suggested: the declaring class's short name under the routine's naming
        /// context.
        /// </summary>
        protected override void CheckClassConstantUse(TypeRef targetType, ITableConstant member, ClassRefNode containingClass)
        {
            // report error if class constant is used in parent class using static:: keyword
            if (targetType is INamedTypeRef named && named.ClassName != containingClass.QualifiedName)
            {
                // do not report errors for reserved class names
                if (!(named is TranslatedTypeRef ttref && ttref.OriginalType is ReservedTypeRef))
                {
                    AddError(Err.ClassConstViaChild.At(named.Span, containingClass.QualifiedName.ToString())
                        .WithSuggestion(containingClass.QualifiedName.ToShortString(AliasKind.Type, this.Routine.NamingCtx))
                        );
                }
            }
        }

        /// <summary>
        /// Reports a property that cannot be resolved. If a __get magic method exists, a
        /// magic-method error is raised in its place.
        /// </summary>
        protected override void ReportUnknownPropertyUse(VariableNameRef name, TypeRefMask ofType, bool isStaticAccess, Helpers.PhpMemberResolution.ResolvedMember<ITableFunction> __get, TypeRefMask __get_type)
        {
            if (this._settings.ReportUnknownProperties)
            {
                if (this.IsUnknownMemberWorthReporting(ofType))
                {
                    // For $this, the state is checked first, because a property may be known there
                    // without being declared on the class.
                    bool skip = false;

                    // is "this"?
                    if (TypeRefContext.IsThisType(this.Routine, ofType))
                    {
                        // fast check:
                        if (this.State.PropertyExists(name.Name.Value).GetValueOrDefault())
                        {
                            skip = true;
                        }
                    }

                    if (!skip)
                    {
                        // The error lists every object type the expression may hold at run time.
                        var runtimeCandidates = TypeRefContext.GetObjectTypes(ofType).SelectQualifiedNames();
                        // With __get present, the error names the class that declares it and the
                        // type __get returns.
                        if (__get.HasValue)
                        {
                            AddError(new MagicMethodPropertyError(runtimeCandidates, name,
                               definedIn: __get.DeclaringClass.QualifiedName,
                               magicMethodName: __get.Member.QualifiedName.Name,
                               gettype: TypeRefContext.ToString(__get_type, true, true, true, TypeRefContext.NullTypeSyntax.Suffix, null, TypeRefContext.QualifiedNameToStringType.NameOnly))
                               );
                        }
                        else
                        {
                            // Static access is reported on the whole name. Instance access is
                            // reported on just the property name.
                            AddError(new UnknownPropertyError(isStaticAccess ? name.Span : name.PropertyNameSpan(), runtimeCandidates, (VariableName)name));
                        }   
                    }
                }
            }
        }

        /// <summary>
        /// Reports method calls on values that are not objects. Void, mixed, object and
        /// type-argument types are not reported.
        /// </summary>
        protected override void CheckMethodUse(Name name, Text.Span nameSpan, TypeRefMask ofType, Text.Span ofTypeSpan)
        {
            // check ocType is an object
            if (!ofType.IsVoid && !IsMixed(ofType) && !TypeRefContext.IsObject(ofType) && !TypeRefContext.IsTypeArgument(ofType))
            {
                // check its not primitive type
                var ptypes = TypeRefContext.GetTypes(ofType & (~TypeRefContext.GetObjectsFromMask(ofType)));
                // Only the non-object part of the type is looked at. If any primitive type there
                // also has a class in the tables, the call may be valid and nothing is reported.
                foreach (var t in ptypes)
                {
                    if (t.IsPrimitiveType == true)
                    {
                        if (this.Tables.GetClass(t.QualifiedName) != null)
                            return;  // it is also primitive type class, do not report
                    }
                }

                // The message shows the whole type, the object parts included.
                AddError(Err.MethodOnNonObject, nameSpan, name.Value, TypeRefContext.ToString(ofType));
                return;
            }
        }

        /// <summary>
        /// Checks a resolved method call for a non-static method called statically and for
        /// visibility.
        /// </summary>
        protected override void CheckMethodCall(ICommonErrorSink sink, ITableFunction function, ClassRefNode declaringClass, ClassRefNode calleeType, TypeRef staticTypeRef, Text.Span nameSpan)
        {
            if (function is ITableTypeMember m)
            {
                // attributes checks
                if (m.MemberAttributes.IsStatic() == false)
                {
                    // if method is not static, check staticness
                    if (IsStaticCall(staticTypeRef) == true)
                    {
                        // A static call to an instance method is allowed when the callee type has
                        // __callStatic. A null calleeType skips the check.
                        if (calleeType != null && !calleeType.HasMethod(Name.SpecialMethodNames.CallStatic, false, ClassGraph))
                        {
                            sink.AddError(Err.NonStaticMethodCalledStatically,
                                Text.Span.Combine(staticTypeRef.Span, nameSpan), m.MemberOf.ToString(), m.MemberName.Value);
                        }
                    }
                }

                // check the method can be called at all
                if (m.MemberAttributes.Visibility() != Renvilia.PHP.Syntax.PhpMemberAttributes.None)
                {
                    // Visibility is checked against the calling routine's type context and new
                    // scope. When the method is not visible, the call may still succeed through a
                    // magic method.
                    if (this.Routine != null &&
                        !TypeHelpers.IsVisible(m, declaringClass.QualifiedName, this.Routine.TypeCtx, this.Routine.NewScope, this.ClassGraph))
                    {
                        // __callStatic is looked for when the call has a static type reference,
                        // __call otherwise. With no calleeType the error is always raised.
                        if (calleeType == null || !calleeType.HasMethod(staticTypeRef != null ? Name.SpecialMethodNames.CallStatic : Name.SpecialMethodNames.Call, false, ClassGraph))
                            sink.AddError(Err.MemberAccess, nameSpan, m.MemberAttributes.VisibilityString());
                    }
                }
            }
        }

        /// <summary>
        /// Property access on a type with no object part is reported, unless the type is unknown,
        /// mixed or a type argument.
        /// </summary>
        protected override void CheckPropertyUse(VariableName name, Text.Span nameSpan, TypeRefMask ofType, Text.Span ofTypeSpan)
        {
            // check ocType is an object
            if (ofType != 0 && !IsMixed(ofType) &&
                TypeRefContext.GetObjectsFromMask(ofType) == 0)
            {
                if (TypeRefContext.IsTypeArgument(ofType) == false)
                {
                    AddError(Err.PropertyOnNonObject, nameSpan, TypeRefContext.ToString(ofType));
                }
            }
        }

        /// <summary>
        /// Checks visibility and writes to readonly properties for a resolved property. Members
        /// that are not type members are skipped.
        /// </summary>
        protected override void CheckPropertyUse(ITableVar property, QualifiedName declaringClass, Text.Span propertyUseSpan, AnalysisVisitor.Access access, bool @static, ClassRefNode ofType)
        {
            var tableprop = property as ITableTypeMember;

            if (tableprop == null)
                return;

            // check the property can be accessed at all
            if (tableprop.MemberAttributes.Visibility() != Renvilia.PHP.Syntax.PhpMemberAttributes.None)
            {
                if (this.Routine != null &&
                    !TypeHelpers.IsVisible(tableprop, declaringClass, this.Routine.TypeCtx, this.Routine.NewScope, this.ClassGraph))
                {
                    // Out-of-scope writes look for __set and reads look for __get. A null ofType
                    // counts as having one, so nothing is reported.
                    var hasgetter = ofType?.HasMethod(
                        access.IsWrite ? Name.SpecialMethodNames.Set : Name.SpecialMethodNames.Get, false, ClassGraph) ?? true;

                    // The error carries the property's visibility text, such as private or
                    // protected.
                    if (!hasgetter)
                        AddError(Err.MemberAccess, propertyUseSpan, tableprop.MemberAttributes.VisibilityString());
                }
            }

            // check we can write to readonly member
            if (access.IsWrite && tableprop.MemberAttributes.IsReadOnly())
            {
                // warn when writing to readonly property
                // non-static readonly property can only be instantiated from __construct
                // static class readonly properties can only be instantiated from static initializer block
                if (this.Routine != null)
                {
                    // A write to a readonly property is allowed from a method whose containing
                    // type relates to the declaring class through ClassGraph.IsAssignableFrom. Any
                    // other routine, closures and global code included, is reported.
                    if (this.Routine.Element is MethodDecl method && this.ClassGraph.IsAssignableFrom(declaringClass, method.ContainingType.QualifiedName))
                    {
                        return;
                    }
                }

                AddError(Err.ReadOnlyPropertyWritten, propertyUseSpan, tableprop.MemberOf.ToString(), tableprop.MemberName.Value);
            }
        }

        /// <summary>
        /// Reports whether a type node has property fields, through the TypeMemberFilter.Property
        /// filter. A collection must be non-empty, other non-null results count as yes, and
        /// non-node types count as no.
        /// </summary>
        static bool HasDocCommentProperty(ITableType type)
        {
            if (type is ITypeNodeEx typenode)
            {
                var props = typenode.GetFields(null, TypeMemberFilter.Property);
                // Collections are counted directly. Any other enumerable counts as having
                // properties as soon as it is not null.
                if (props is System.Collections.ICollection collection)
                {
                    return collection.Count != 0;
                }

                return props != null;
            }

            return false;
        }

        /// <summary>
        /// Walks each object type and its base types, merged classes included, looking for declared
        /// properties. The unknown-property check runs only when such properties exist or a __get
        /// is available.
        /// </summary>
        protected override void CheckGetterSetterPropertyUse(TypeRefMask ofType, VariableNameRef name, bool isStaticAccess, AnalysisVisitor.Access access, Helpers.PhpMemberResolution.ResolvedMember<ITableFunction> __get, TypeRefMask __get_type)
        {
            bool resolved = false;
            // A fresh color marks visited classes for this walk, so a class reached from two
            // object types is seen once.
            var color = this.ClassGraph.GetNewColor();

            foreach (var t in TypeRefContext.GetObjectTypes(ofType))
            {
                if (t == null)
                    continue;

                // The enumerator is read before MoveNext inside the do-while. The walk stops as
                // soon as any type has properties.
                var baseTypes = this.ClassGraph.GetBaseTypes(this.ClassGraph[t.QualifiedName], color).GetEnumerator();

                do
                {
                    // Merged classes are checked part by part, and one part with properties is
                    // enough.
                    var info = baseTypes.Current?.TypeInfo;
                    if (info != null)
                    {
                        if (MergedClass.IsMerged(info, out var merges))
                        {
                            for (int i = 0; i < merges.Count; i++)
                            {
                                resolved |= HasDocCommentProperty(merges[i]);
                            }
                        }
                        else
                        {
                            resolved |= HasDocCommentProperty(info);
                        }
                    }
                } while (!resolved && baseTypes.MoveNext());

                baseTypes.Dispose();

                if (resolved)
                    break; // found
            }

            // A type with properties or a __get is worth reporting. Without either, the property
            // access is not reported at all.
            if (resolved || __get.HasValue)
            {
                ReportUnknownPropertyUse(name, ofType, isStaticAccess, __get, __get_type);
            }
        }

        /// <summary>
        /// Reports an assignment whose value does not fit the property's type. Strict mode follows
        /// the settings.
        /// </summary>
        protected override void CheckPropertyAssignment(VariableName name, Text.Span nameSpan, TypeRefMask ofType, Text.Span ofTypeSpan, TypeRefMask expectedType, TypeRefMask rValueType, Text.Span rValueSpan)
        {
            if (!TypeHelpers.IsAssignableFrom(expectedType, rValueType, TypeRefContext, ClassGraph, this._settings.HasStrictTypes))
            {
                var givenTypeStr = TypeRefContext.ToString(rValueType);
                var expectedTypeStr = TypeRefContext.ToString(expectedType);
                this.AddError(Err.TypeMismatch, rValueSpan, givenTypeStr, expectedTypeStr);
                return;
            }
        }

        /// <summary>
        /// Checks the callee expression of an indirect call like `$f()`. It must be a string, an
        /// array or a callable.
        /// </summary>
        protected override void CheckIndirectFunctionCallName(Expression fncNameExp)
        {
            // check name is string, array or callable
            TypeRefMask fnct = fncNameExp.TypeInfoValue;

            // Uninitialized, mixed and type-argument types are skipped, since their values are not
            // known.
            if (!fnct.IsUninitialized && !IsMixed(fnct) && !TypeHelpers.IsCallable(fnct, TypeRefContext, ClassGraph) && !TypeRefContext.IsTypeArgument(fnct))
            {
                AddError(Err.FncNameTypeMismatch, fncNameExp.Span, TypeRefContext.ToString(fnct), "string, array or callable");
            }
        }

        /// <summary>
        /// A dynamic method name like `$o-&gt;$m()` must be a string. Arrays and callables are not
        /// accepted here.
        /// </summary>
        protected override void CheckIndirectMethodCallName(Expression methodNameExp)
        {
            TypeRefMask mnct = methodNameExp.TypeInfoValue;

            if (!mnct.IsUninitialized && !IsMixed(mnct) && !this.TypeRefContext.IsString(mnct))
            {
                AddError(Err.FncNameTypeMismatch, methodNameExp.Span, TypeRefContext.ToString(mnct), "string");
            }
        }

        /// <summary>
        /// Reports a thrown value that is not an exception. Mixed values are not checked.
        /// </summary>
        protected override void CheckThrowExpression(Expression expr)
        {
            TypeRefMask type = expr.TypeInfoValue;
            if (IsMixed(type))
                return;

            // For `throw new X`, the class decides: a Throwable class, or one the graph cannot
            // resolve, passes.
            if (expr is NewEx newex && newex.ClassNameRef is INamedTypeRef typeref)
            {
                if (TypeHelpers.IsThrowableTypeOrUnknown(typeref.ClassName, this.ClassGraph))
                    return;
            }
            else if (TypeRefContext.IsObject(type))
            {
                // Any other object-typed expression passes, since its class may be a Throwable.
                return;
            }

            // non-object is thrown

            AddError(Err.NonExceptionThrown, 
                expr.Span, TypeRefContext.ToString(type));
        }

        /// <summary>
        /// The base visitor calls this for a catch type it has questioned. The error is raised only
        /// when the class exists, is not an interface, and its whole hierarchy resolves in the
        /// graph.
        /// </summary>
        protected override void CheckMissusedCatchVariableTypeRef(TypeRef tref, ClassRefNode resolved)
        {
            // report always when resolved is missing
            if (resolved != null && resolved.Exists && resolved.IsInterface == false && resolved.AllExists(this.ClassGraph, out var missingOrDuplicate))
            {
                AddError(Err.NonExceptionCatch, tref.Span, resolved.QualifiedName.ToString());
            }
        }

        /// <summary>
        /// After the base visit, reports `$a[]` with no index when it is read, since an empty index
        /// only works for writes.
        /// </summary>
        protected override void VisitItemUse(ItemUse x, AnalysisVisitor.Access access)
        {
            base.VisitItemUse(x, access);

            // Reads that create an array are skipped here.
            if (x.Index == null && access.IsRead && access.IsEnsureArray == false)
            {
                // `$b = &$a[]` creates a new element by reference, which PHP allows.
                if (x.ContainingElement is RefAssignEx refAssignEx && refAssignEx.RValue == x)
                {
                    // $a = &$a[];
                    return;
                }

                // Passing `$a[]` straight into a call is treated as by-reference and skipped.
                if (x.ContainingElement is FunctionCall)
                {
                    // value passed by reference
                    return;
                }

                // report good span
                var span = Text.Span.FromBounds(x.Array.Span.End, x.Span.End);

                // The error covers only the `[]` part, from the end of the array expression to the
                // end of the item use.
                AddError(Err.NeedsArrayIndexForReading, span);
            }
        }

        /// <summary>
        /// Checks each part of a string concatenation for a type that converts to string. Numbers
        /// and mixed are always accepted.
        /// </summary>
        protected override void CheckConcatExpression(ConcatEx x, Expression expression)
        {
            var t = TypeRefContext.WithTypeArgumentsConstraints(expression.TypeInfoValue, false);

            if (!IsMixed(t) && !TypeRefContext.IsNumber(t))
            {
                // Strict mode uses the stricter conversion test. Both tests use the class graph,
                // so objects with a string conversion can pass.
                var result = this._settings.HasStrictTypes
                    ? t.IsStrictConversionToString(this.TypeRefContext, this.ClassGraph)
                    : t.IsImplicitConversionToString(this.TypeRefContext, this.ClassGraph);

                if (!result)
                {
                    // A plain variable with no inferred type is not reported.
                    if (t.IsVoid && expression.IsLocalVarUse(out var _))
                    {
                        // dont report error for plain declared variables of no type
                        // eg. "$x;" or GLOBAL::CONST ?? 'declared' => no type
                        return;
                    }

                    // Type mismatch
                    AddError(Err.TypeMismatch, expression.Span, TypeRefContext.ToString(t), QualifiedName.String.Name.Value);
                }
            }
        }

        /// <summary>
        /// Reports a pseudo-constant such as __CLASS__ used where it has no meaning. The message
        /// uses the token text for its type.
        /// </summary>
        protected override void CheckPseudoConstWrongContext(PseudoConstUse constant)
        {
            string token = SyntaxFacts.GetTokenText(SyntaxFacts.GetPseudoConstUseToken(constant.Type));
            AddError(Err.PseudoConstOutOfContext.At(constant.Span, token));
        }

        /// <summary>
        /// An unreachable match arm is reported over its whole span, condition and body.
        /// </summary>
        protected override void CheckUnreachableMatchArm(IMatchArm arm)
        {
            AddError(Err.UnreachableCode, arm.EntireSpan());
        }

        protected override void CheckUnreachableCondition(IExpression expr)
        {
            AddError(Err.UnreachableCode, expr.Span);
        }

        /// <summary>
        /// Checks the right side of the pipe operator. It must be callable once type-argument
        /// constraints are applied, unless it is itself a type argument.
        /// </summary>
        protected override void CheckPipeOperation(Expression leftExpr, Expression rightExpr)
        {
            var t = TypeRefContext.WithTypeArgumentsConstraints(rightExpr.TypeRefMask(), false);
            // The raw type is checked for being a type argument, since applying the constraints
            // may remove that.
            if (!t.IsCallable(TypeRefContext, ClassGraph) && !TypeRefContext.IsTypeArgument(rightExpr.TypeRefMask()))
            {
                AddError(Err.TypeMismatch.At(rightExpr.EntireSpan(), TypeRefContext.ToString(t, true, true, false, TypeRefContext.NullTypeSyntax.Suffix, null, TypeRefContext.QualifiedNameToStringType.NameOnly), "callable"));
            }
        }

        /// <summary>
        /// Turns a PHP_VERSION_ID integer into major and minor. For example, 80100 gives 80100 /
        /// 10000 = 8 and 80100 / 100 % 100 = 1, so version 8.1; the patch part is dropped.
        /// </summary>
        internal static Version GetVersionFromId(int versionId)
        {
            return new Version(versionId / 10000, versionId / 100 % 100);
        }

        /// <summary>
        /// Helper indicating the whole <paramref name="e"/> might be
        /// guarded as not executable by lower/upper version guard variables.
        /// </summary>
        internal static bool IsLowerVersionGuard(ILangElement e, out Version lowerVersion, out Version upperVersion)
        {
            // Both outputs start null. Each successful form sets only one of them.
            lowerVersion = upperVersion = null;

            // Only an element inside a conditional is looked at, using its controlling condition.
            if (SyntaxFacts.IsConditional(e, out var condition))
            {
                var PHP_VERSION_ID = new QualifiedName(new Name("PHP_VERSION_ID"));

                // `PHP_VERSION_ID >= N` gives a lower bound: the element runs only on version N or
                // later.
                if (SemanticEqualityExtensions.IsGte(condition, out var notnegative, out var thr) &&
                    SemanticEqualityExtensions.IsConstantUse(notnegative, PHP_VERSION_ID) &&
                    SemanticEqualityExtensions.IsInteger(thr, out var verId))
                {
                    lowerVersion = GetVersionFromId((int)verId);
                    return true;
                }

                // `N > PHP_VERSION_ID` gives an upper bound: the element runs only below version
                // N. Other comparison shapes are not recognised.
                if (SemanticEqualityExtensions.IsGt(condition, out notnegative, out thr) &&
                    SemanticEqualityExtensions.IsConstantUse(thr, PHP_VERSION_ID) &&
                    SemanticEqualityExtensions.IsInteger(notnegative, out verId))
                {
                    upperVersion = GetVersionFromId((int)verId);
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
