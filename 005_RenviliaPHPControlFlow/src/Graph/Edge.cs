using System.Collections.Generic;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Outgoing edge of a <see cref="Block"/>, leading to one or more target blocks.
    /// </summary>
    public abstract class Edge : AstNode
    {
        /// <summary>
        /// Derived edges set their own fields first and then call <see cref="Connect"/>, so the
        /// source block sees a fully initialized edge.
        /// </summary>
        protected Edge(Block source)
        {
        }

        /// <summary>
        /// Makes this edge the outgoing edge of <paramref name="source"/>.
        /// </summary>
        protected void Connect(Block source)
        {
            source.NextEdge = this;
        }

        /// <summary>
        /// The blocks this edge may lead to.
        /// </summary>
        public abstract IEnumerable<Block> Targets { get; }

        /// <summary>
        /// Whether the target depends on <see cref="Condition"/>.
        /// </summary>
        public virtual bool IsConditional => false;

        /// <summary>
        /// The condition of a conditional edge, otherwise <c>null</c>.
        /// </summary>
        public virtual Expression Condition => null;

        /// <summary>
        /// The element evaluated by the edge itself, if any, for a block with no statements.
        /// </summary>
        internal virtual LangElement GetFirstElement() => null;

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public abstract void Visit(GraphVisitor visitor);
    }
}
