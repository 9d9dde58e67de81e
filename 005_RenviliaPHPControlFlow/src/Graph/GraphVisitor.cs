using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Walks a <see cref="ControlFlowGraph"/> from its start block along the edges, visiting the
    /// statements of each block and the expressions of each edge as a <see cref="TreeVisitor"/>.
    /// </summary>
    /// <remarks>
    /// The base walk does not remember visited blocks: derived visitors that may meet a loop must
    /// stop at blocks they have already seen (see <see cref="Block.Tag"/>).
    /// </remarks>
    public class GraphVisitor : TreeVisitor
    {
        /// <summary>
        /// Visits the graph from its start block.
        /// </summary>
        public virtual void VisitCFG(ControlFlowGraph x)
        {
            x.Start.Visit(this);
        }

        #region Blocks

        /// <summary>
        /// Called for a plain block, and by default for the other block kinds.
        /// </summary>
        public virtual void VisitCFGBlock(Block x)
        {
            VisitCFGBlockInit(x);
            VisitCFGBlockInternal(x);
        }

        /// <summary>
        /// Called when a block is entered, before its statements.
        /// </summary>
        protected virtual void VisitCFGBlockInit(Block x)
        {
        }

        /// <summary>
        /// Visits the statements of the block, then its outgoing edge.
        /// </summary>
        protected virtual void VisitCFGBlockInternal(Block x)
        {
            var statements = x.Statements;
            for (int i = 0; i < statements.Count; i++)
            {
                VisitElement(statements[i]);
            }

            x.NextEdge?.Visit(this);
        }

        public virtual void VisitCFGCaseBlock(CaseBlock x) => VisitCFGBlock(x);

        public virtual void VisitCFGCatchBlock(CatchBlock x) => VisitCFGBlock(x);

        #endregion

        #region Edges

        public virtual void VisitCFGSimpleEdge(SimpleEdge x)
        {
            x.Target.Visit(this);
        }

        /// <summary>
        /// Visits the condition, then the true and the false target.
        /// </summary>
        public virtual void VisitCFGConditionalEdge(ConditionalEdge x)
        {
            VisitElement(x.Condition);

            x.TrueTarget.Visit(this);
            x.FalseTarget.Visit(this);
        }

        /// <summary>
        /// Visits the body, the catch blocks and the finally block.
        /// </summary>
        public virtual void VisitCFGTryCatchEdge(TryCatchEdge x)
        {
            x.BodyBlock.Visit(this);

            foreach (var c in x.CatchBlocks)
            {
                c.Visit(this);
            }

            x.FinallyBlock?.Visit(this);
        }

        /// <summary>
        /// Leaving a try or catch block goes through the finally block, if any, before the target.
        /// </summary>
        public virtual void VisitCFGLeaveTryEdge(LeaveTryEdge x)
        {
            if (x.Leaving != LeaveTryEdge.LeavingWhat.Finally && x.TryScope.FinallyBlock != null)
            {
                x.TryScope.FinallyBlock.Visit(this);
            }

            x.Target.Visit(this);
        }

        /// <summary>
        /// Visits the enumerated expression, then the loop.
        /// </summary>
        public virtual void VisitCFGForeachEnumereeEdge(ForeachEnumereeEdge x)
        {
            VisitElement(x.Enumeree);
            x.Target.Visit(this);
        }

        /// <summary>
        /// Visits the key and value targets, the body, then the block after the loop.
        /// </summary>
        public virtual void VisitCFGForeachMoveNextEdge(ForeachMoveNextEdge x)
        {
            VisitElement(x.KeyVariable);
            VisitElement(x.ValueVariable);

            x.BodyBlock.Visit(this);
            x.EndBlock.Visit(this);
        }

        /// <summary>
        /// Visits the switch value and the case values, then the targets.
        /// </summary>
        public virtual void VisitCFGSwitchEdge(SwitchEdge x)
        {
            VisitElement(x.SwitchValue);

            foreach (var c in x.CaseBlocks)
            {
                VisitElement(c.CaseValue);
            }

            foreach (var target in x.Targets)
            {
                target.Visit(this);
            }
        }

        #endregion
    }
}
