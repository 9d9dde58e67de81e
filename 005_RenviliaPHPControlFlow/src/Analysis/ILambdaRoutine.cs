using Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// Represents a parent routine for a lambda routine.
    /// </summary>
    public interface ILambdaRoutine : IRoutine
    {
        /// <summary>
        /// The parent routine (can be another routine, i.e. lambda function in a loop).
        /// </summary>
        IRoutine RoutineCtx { get; }
    }
}
