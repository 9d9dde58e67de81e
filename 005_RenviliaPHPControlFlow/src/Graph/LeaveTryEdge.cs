using System.Diagnostics;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Edge leaving a <c>try</c>, <c>catch</c> or <c>finally</c> block of <see cref="TryScope"/>.
    /// Leaving a try or catch block goes through the <c>finally</c> block first, when there is one,
    /// and then to <see cref="SimpleEdge.Target"/>; the end of the <c>finally</c> block continues to
    /// where the pending leave was heading.
    /// </summary>
    [DebuggerDisplay("LeaveTryEdge({Leaving})")]
    public sealed class LeaveTryEdge : SimpleEdge
    {
        /// <summary>
        /// The kind of block being left.
        /// </summary>
        public enum LeavingWhat
        {
            Try,
            Catch,
            Finally,
        }

        /// <summary>
        /// The kind of block being left.
        /// </summary>
        public LeavingWhat Leaving { get; }

        /// <summary>
        /// The <c>try</c> statement being left.
        /// </summary>
        public TryCatchEdge TryScope { get; }

        internal LeaveTryEdge(Block source, Block target, TryCatchEdge scope, LeavingWhat leaving)
            : base(source, target)
        {
            TryScope = scope;
            Leaving = leaving;
        }

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public override void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGLeaveTryEdge(this);
        }
    }
}
