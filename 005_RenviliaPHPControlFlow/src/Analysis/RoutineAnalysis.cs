using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Visitors;
using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// Creates the analysis of a routine.
    /// </summary>
    public static partial class State
    {
        /// <summary>
        /// Prepares the type and error analysis of <paramref name="routine"/>: its locals, its control flow graph and the checks.
        /// </summary>
        /// <param name="tables">Symbols the code refers to.</param>
        /// <param name="settings">What to report, and the handler that gets the errors.</param>
        /// <param name="handleLambda">Analyses lambdas met in the code; by default each lambda is analysed as a routine of its own, with the same tables and settings.</param>
        /// <param name="context">Pass state shared with the analyses of other routines.</param>
        /// <param name="tablesWithUndefinedSymbols">Symbols that are known without a declaration; the <paramref name="tables"/> by default.</param>
        public static RoutineAnalysis CreateAnalysis(IRoutine routine, ITables tables, ErrorAnalysisSettings settings, LambdaFunctionExprHandler handleLambda, AnalysisContext context, ITables tablesWithUndefinedSymbols = null)
        {
            tablesWithUndefinedSymbols ??= tables;
            return new RoutineAnalysis(routine, tables, settings, handleLambda ?? AnalyseLambda(tables, settings, tablesWithUndefinedSymbols), context, tablesWithUndefinedSymbols);
        }

        /// <summary>
        /// Analyses a lambda in the state where it is declared; its locals table is kept on the lambda, its return type is given in the caller's context.
        /// </summary>
        static LambdaFunctionExprHandler AnalyseLambda(ITables tables, ErrorAnalysisSettings settings, ITables tablesWithUndefinedSymbols)
        {
            LambdaFunctionExprHandler handler = null;
            handler = (ctx, expectedTypeMask, context, routine, state, lambda) =>
            {
                var analysis = new RoutineAnalysis(RoutineFactory.CreateRoutine(lambda, routine), tables, settings, handler, context, tablesWithUndefinedSymbols);
                analysis.AnalyseRoutine(true, out var need2ndPass, state, expectedTypeMask);
                if (need2ndPass)
                {
                    analysis.Analyse2ndPass();
                }

                lambda.SetProperty(analysis.Table);
                return ctx.AddToContext(analysis.TypeRefContext, analysis.Table.GetResolvedResultType(analysis.Routine));
            };

            return handler;
        }
    }

    /// <summary>
    /// The type and error analysis of one routine. <see cref="AnalyseRoutine"/> walks the control flow graph,
    /// infers the types of the locals into <see cref="Table"/> and reports the errors to the settings' handler
    /// (on the last pass: the first, or <see cref="Analyse2ndPass"/> when the first needs another).
    /// </summary>
    public sealed class RoutineAnalysis
    {
        readonly CheckAnalysisVisitor _visitor;

        /// <summary>
        /// State of the last analysis of a routine, by its declaration.
        /// </summary>
        sealed class AnalysisState
        {
            public int Version;
            public LocalsTable Table;
            public bool Pending;
        }

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<LangElement, AnalysisState> s_states =
            new System.Runtime.CompilerServices.ConditionalWeakTable<LangElement, AnalysisState>();

        readonly int _version;

        /// <summary>
        /// Whether the routine has been completely analysed against the tables of the given version.
        /// </summary>
        /// <param name="routine">The routine.</param>
        /// <param name="version">Version of the tables (<see cref="ITables.Version"/>).</param>
        /// <param name="table">The locals of the completed analysis, or <c>null</c>.</param>
        /// <param name="pending">The analysis of that version has started and not completed yet (it runs, or waits for its 2nd pass).</param>
        public static bool IsAnalysed(IRoutine routine, int version, out LocalsTable table, out bool pending)
        {
            if (routine?.Element != null && s_states.TryGetValue(routine.Element, out var state) && state.Version == version)
            {
                table = state.Table;
                pending = state.Pending;
                return table != null && !pending;
            }

            table = null;
            pending = false;
            return false;
        }

        /// <summary>
        /// Whether the analysis of the routine has started and not completed yet (it waits for its 2nd pass).
        /// </summary>
        public static bool IsAnalysisPending(IRoutine routine)
            => routine?.Element != null && s_states.TryGetValue(routine.Element, out var state) && state.Pending;

        void SetState(bool pending)
        {
            if (Routine.Element != null)
            {
                var state = s_states.GetOrCreateValue(Routine.Element);
                state.Version = _version;
                state.Pending = pending;
                state.Table = pending ? null : Table;
            }
        }

        public IRoutine Routine { get; }

        /// <summary>
        /// The types the masks of the analysis index into.
        /// </summary>
        public TypeRefContext TypeRefContext { get; }

        /// <summary>
        /// The locals of the routine and the types they got.
        /// </summary>
        public LocalsTable Table { get; }

        public ControlFlowGraph ControlFlowGraph { get; }

        internal RoutineAnalysis(IRoutine routine, ITables tables, ErrorAnalysisSettings settings, LambdaFunctionExprHandler handleLambda, AnalysisContext context, ITables tablesWithUndefinedSymbols)
        {
            Routine = routine;
            TypeRefContext = new TypeRefContext();
            _version = tables?.Version ?? 0;

            LocalsTable.CollectLocals(routine, tables, null, out var variables, out var hasYield, out _, out _);
            Table = new LocalsTable(TypeRefContext, variables, hasYield);
            ControlFlowGraph = new ControlFlowGraph(routine.Body ?? EmptyArray<Statement>.Instance);

            _visitor = new CheckAnalysisVisitor(TypeRefContext, handleLambda, tables, routine, settings, context, default(PhpEnvironmentId), tablesWithUndefinedSymbols);
        }

        /// <summary>
        /// Analyses the routine.
        /// </summary>
        /// <param name="isLambda">The routine is a lambda; its <c>use</c> variables take their types from <paramref name="callState"/>.</param>
        /// <param name="need2ndPass">The types depend on other routines; <see cref="Analyse2ndPass"/> must follow.</param>
        /// <param name="callState">State where a lambda is declared, or <c>null</c>.</param>
        /// <param name="expectedLambdaType">Not used by the analysis of the routine itself.</param>
        /// <returns>Whether the routine was analysed.</returns>
        public bool AnalyseRoutine(bool isLambda, out bool need2ndPass, LocalsState callState = null, TypeRefMask expectedLambdaType = default)
        {
            SetState(pending: true);
            _visitor.State = CreateInitialState(isLambda ? callState : null);
            _visitor.VisitCFG(ControlFlowGraph);

            need2ndPass = _visitor.Requires2ndPass;
            SetState(pending: need2ndPass);
            return true;
        }

        /// <summary>
        /// Analyses the routine again, now that the routines it depends on are analysed; reports the errors.
        /// </summary>
        public void Analyse2ndPass()
        {
            _visitor.Signalize2ndPass();
            _visitor.State = CreateInitialState(null);
            _visitor.VisitCFG(ControlFlowGraph);
            SetState(pending: false);
        }

        /// <summary>
        /// Analyses the routine and gets the state of its locals at <paramref name="position"/>: the state the flow brings there
        /// (the last one when the flow passes more times), or the state at the exit when the flow does not reach the position;
        /// <paramref name="expression"/>, if given, is evaluated in that state and its type kept in it.
        /// </summary>
        internal LocalsState AnalyseStateAt(Expression expression, int position, StateAtMode mode, LocalsState callState)
        {
            LocalsState result = null;
            StatementCallbackVisitor.InstallCallbackAt(ControlFlowGraph, Routine.BodySpan, position, () => result = _visitor.State.Clone(), mode);

            _visitor.State = CreateInitialState(callState);
            _visitor.VisitCFG(ControlFlowGraph);

            result ??= _visitor.State ?? CreateInitialState(callState);

            if (expression != null)
            {
                // the expression may be made apart from the routine's tree (e.g. by the completion parser): evaluate it in the state
                _visitor.State = result;
                _visitor.VisitElement(expression);
                result.SetExpressionType(expression, (TypeRefMask)expression.TypeInfoValue);
            }

            return result;
        }

        /// <summary>
        /// The state at the start of the routine: parameters have their declared types, <c>$this</c> the containing class,
        /// global and static variables and the <c>use</c> variables of a lambda are defined; other locals are not.
        /// </summary>
        LocalsState CreateInitialState(LocalsState callState)
        {
            var state = new LocalsState(Table);
            InitVariables(Routine, Table, state, callState);
            return state;
        }

        /// <summary>
        /// Sets the variables defined at the start of the routine in <paramref name="state"/>, see <see cref="CreateInitialState"/>.
        /// </summary>
        internal static void InitVariables(IRoutine Routine, LocalsTable Table, LocalsState state, LocalsState callState)
        {
            var TypeRefContext = Table.TypeRefContext;

            if (Routine.Element is GlobalCode)
            {
                // variables of the global code may come from included files
                state.SetAllInitialized();
                return;
            }

            foreach (var v in Table.LocalVariables)
            {
                var name = v.Name.Name;
                switch (v.Type)
                {
                    case LocalVariable.VarType.Parameter:
                        state.SetVar(name, GetParameterType(Routine, TypeRefContext, name));
                        break;

                    case LocalVariable.VarType.ThisVariable:
                        state.SetVar(name, Routine.GetSelfTypeRef(TypeRefContext));
                        break;

                    case LocalVariable.VarType.UseParameter:
                        state.SetVar(name, callState != null ? TypeRefContext.AddToContext(callState.TypeRefContext, callState.GetVarType(name, false, false)) : TypeRefMask.AnyType);
                        break;

                    case LocalVariable.VarType.GlobalVariable:
                    case LocalVariable.VarType.StaticVariable:
                    case LocalVariable.VarType.BladeComponentAttribute:
                        state.SetVar(name, TypeRefMask.AnyType);
                        break;
                }
            }
        }

        /// <summary>
        /// Type of a parameter: its <c>@param</c> type, else its type hint, else any type; a variadic parameter is an array of it.
        /// </summary>
        static TypeRefMask GetParameterType(IRoutine Routine, TypeRefContext TypeRefContext, VariableName name)
        {
            var parameters = Routine.Signature.FormalParams;
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    var p = parameters[i];
                    if (p != null && p.Name.Name == name)
                    {
                        var ptag = PHPDoc.GetParamTag(Routine.Element.GetPHPDoc(), i, name);
                        var type = ptag?.TypeName != null
                            ? PHPDoc.GetTypeMask(TypeRefContext, ptag.TypeName, Routine.NamingCtx, Routine)
                            : p.TypeHint != null ? TypeRefContext.GetTypeMask(p.TypeHint, Routine) : TypeRefMask.AnyType;

                        if (p.InitValue is Expression init && init.Operation == Operations.NullLiteral)
                        {
                            type |= TypeRefContext.GetNullTypeMask();
                        }

                        return p.IsVariadic ? TypeRefContext.GetArrayTypeMask(type) : type;
                    }
                }
            }

            return TypeRefMask.AnyType;
        }
    }
}
