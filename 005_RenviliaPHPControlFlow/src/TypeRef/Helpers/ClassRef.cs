using System;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    /// <summary>
    /// Describes type.
    /// Reference to a node in <see cref="ClassRefGraph"/>.
    /// </summary>
    public struct ClassRef
    {
        public ClassRefGraph Graph { get; }
        public ClassRefNode Node { get; }
        /// <summary>
        /// A default ClassRef has a null Node and a null Graph, since the constructor is bypassed.
        /// </summary>
        public bool IsDefault => this.Node == null;
        public ClassRef(ClassRefGraph g, ClassRefNode n)
        {
            // Graph must be given, but Node may be null, which makes IsDefault true.
            this.Graph = g ?? throw new ArgumentNullException(nameof(g));
            this.Node = n;
        }
    }
}
