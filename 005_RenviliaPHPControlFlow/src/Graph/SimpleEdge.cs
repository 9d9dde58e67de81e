using System.Collections.Generic;
using System.Diagnostics;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Edge (outgoing) always leading to the same block (target). Unconditional.
    /// </summary>
    [DebuggerDisplay("SimpleEdge")]
    public class SimpleEdge : Edge
    {
        private readonly Block _target;

        public Block Target => _target;

        internal SimpleEdge(Block source, Block target) : base(source)
        {
            // The target is set before Connect(source) runs, so the edge is fully initialized by
            // then.
            this._target = target;

            Connect(source);
        }

        /// <summary>
        /// Always exactly one element. A new array is built on each access.
        /// </summary>
        public override IEnumerable<Block> Targets => new Block[] { _target };

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public override void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGSimpleEdge(this);
        }
    }
}
