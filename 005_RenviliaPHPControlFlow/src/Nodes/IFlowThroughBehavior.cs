using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Nodes.TypeRef;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// This behavior can modify variables after call.
    /// </summary>
    public interface IFlowThroughBehavior
    {
        /// <summary>
        /// Appends assertions that update local variables after a call, and returns whether any
        /// behaviour applied.
        /// </summary>
        bool PostFlow(IRoutine routine, LocalsState state, ICallSiteContext binding, List<PostFlowAssertion> assertions);
    }
}
