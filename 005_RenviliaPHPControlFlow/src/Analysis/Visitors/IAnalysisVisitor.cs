using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    /// <summary>
    /// Its numeric values are the sign of the condition: 1 for true, -1 for false, 0 for either.
    /// Default is the same as AnyResult.
    /// </summary>
    enum ConditionBranch
    {
        AnyResult = 0,
        ToTrue = 1,
        ToFalse = -1,

        Default = AnyResult,

        /// <summary>
        /// The expression is evaluated for its value, not as a condition of a branch.
        /// </summary>
        ForBody = AnyResult,
    }

    /// <summary>
    /// Exposes the state that analysis visitors share while walking one routine.
    /// </summary>
    interface IAnalysisVisitor
    {
        /// <summary>
        /// Gets current routine. Cannot be <c>null</c>.
        /// </summary>
        IRoutine Routine { get; }

        /// <summary>
        /// Gets type context in current routine (method).
        /// </summary>
        TypeRefContext TypeRefContext { get; }

        /// <summary>
        /// Gets current graph of classes.
        /// </summary>
        ClassRefGraph ClassGraph { get; }

        /// <summary>
        /// Gets current routine state. Cannot be <c>null</c>.
        /// </summary>
        LocalsState State { get; }

        /// <summary>
        /// Environment where the analysis happens.
        /// </summary>
        PhpEnvironmentId EnvironmentId { get; }
    }

    /// <summary>
    /// Computes the type of a lambda expression, given the type mask the caller expects for it.
    /// </summary>
    public delegate TypeRefMask LambdaFunctionExprHandler(TypeRefContext ctx, TypeRefMask expectedTypeMask, AnalysisContext analysisContext, IRoutine routine, LocalsState state, LambdaFunctionExpr lambda);
}
