/*
 * Walks a control flow graph and removes the stored error list and LocalsState from each block it
 * reaches.
 */
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Graph;

namespace Renvilia.PHP.ControlFlow.Analysis.Visitors
{
    sealed class ClearStateVisitor : GraphVisitor
    {
        public static void ClearStates(ControlFlowGraph cfg)
        {
            new ClearStateVisitor().VisitCFG(cfg);
        }

        protected override void VisitCFGBlockInternal(Block x)
        {
            x.Properties.RemoveProperty<List<Renvilia.PHP.ControlFlow.Analysis.Errors.CommonError>>();
            
            // The next edge is followed only when a LocalsState was removed, so blocks already
            // cleared end this path and cycles don't recurse forever.
            if (x.Properties.RemoveProperty<LocalsState>() && x.NextEdge != null)
            {
                x.NextEdge.Visit(this);
            }
        }
    }
}
