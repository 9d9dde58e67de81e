using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    partial class State
    {
        /// <summary>
        /// Creates the state at the start of <paramref name="routine"/> over a new table of its locals; no variable is set yet
        /// (see <see cref="InitVariables"/>).
        /// </summary>
        /// <param name="callState">State where a lambda is declared, or <c>null</c>; not read here.</param>
        public static LocalsState CreateState(IRoutine routine, LocalsState callState, ITables tables)
        {
            LocalsTable.CollectLocals(routine, tables, null, out var variables, out var hasYield, out _, out _);
            return new LocalsState(new LocalsTable(new TypeRefContext(), variables, hasYield));
        }

        /// <summary>
        /// Sets the variables defined at the start of <paramref name="routine"/>: parameters with their declared types, <c>$this</c>,
        /// global and static variables, and the <c>use</c> variables of a lambda from <paramref name="callState"/>.
        /// </summary>
        /// <param name="expectedLambdaType">Not used for the variables.</param>
        public static void InitVariables(IRoutine routine, LocalsTable table, LocalsState state, ITables tables, LocalsState callState, TypeRefMask expectedLambdaType)
        {
            RoutineAnalysis.InitVariables(routine, table, state, callState);
        }

        /// <summary>
        /// Gets the type the analysis inferred for the parameter: its type in the locals table kept on the routine that declares it
        /// (a lambda analysed within its caller, or an analysed routine). <c>false</c> if the routine has not been analysed.
        /// </summary>
        public static bool HasInferredType(FormalParam param, out TypeRefContext ctx, out TypeRefMask mask)
        {
            for (var element = param?.ContainingElement; element != null; element = element.ContainingElement)
            {
                if (element is LangElement e && e.GetProperty<LocalsTable>() is LocalsTable table)
                {
                    ctx = table.TypeRefContext;
                    mask = table.GetVarType(param.Name.Name);
                    return true;
                }

                if (element is IFunctionDeclaration)
                {
                    break;
                }
            }

            ctx = null;
            mask = default;
            return false;
        }

        /// <summary>
        /// Analyses <paramref name="routine"/> and gets the state of its locals at <paramref name="position"/>.
        /// The types of the expressions met on the way, <paramref name="expression"/> among them, are kept in the state and on the expressions.
        /// </summary>
        /// <param name="expression">Expression whose type the caller reads from the state, or <c>null</c>.</param>
        public static LocalsState AnalyseStateAt(Expression expression, int position, IRoutine routine, ITables tables, StateAtMode mode = StateAtMode.Default)
        {
            var analysis = new RoutineAnalysis(routine, tables, default(ErrorAnalysisSettings), null, default(AnalysisContext), tables);
            return analysis.AnalyseStateAt(expression, position, mode, null);
        }
    }
}
