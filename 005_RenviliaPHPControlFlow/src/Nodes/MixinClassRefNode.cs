using System;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// Wraps <see cref="ClassRefNode"/> with additional configuration.
    /// </summary>
    public readonly struct MixinClassRefNode
    {
        /// <summary>
        /// Gets the mixin class reference node.
        /// </summary>
        public ClassRefNode ClassRefNode { get;}

        /// <summary>
        /// Additional mixin flags.
        /// </summary>
        public MixinFlags MixinFlags { get; }

        /// <summary>
        /// Creates new instance of <see cref="MixinClassRefNode"/>.
        /// </summary>
        /// <param name="classRefNode">Non-null instance of <see cref="ClassRefNode"/> that can be blindly bound to any <see cref="TypeRefMask"/>.</param>
        /// <param name="flags">Flags to customize the mixin members aggregation.</param>
        public MixinClassRefNode(ClassRefNode classRefNode, MixinFlags flags = MixinFlags.None)
        {
            // The node is required; the implicit conversion from ClassRefNode passes through this
            // check too, so a null node throws there as well.
            this.ClassRefNode = classRefNode ?? throw new ArgumentNullException(nameof(classRefNode));
            this.MixinFlags = flags;
        }

        /// <summary>
        /// Creates new instance on <see cref="MixinClassRefNode"/> that wraps given <paramref name="node"/> reference with onfiguration <see cref="MixinFlags.None"/>.
        /// </summary>
        /// <param name="node">Non-null instance of <see cref="ClassRefNode"/>.</param>
        public static implicit operator MixinClassRefNode(ClassRefNode node) => new MixinClassRefNode(node, MixinFlags.None);

        /// <summary>
        /// Gets copy of the current <see cref="MixinClassRefNode"/> with the specified flags applied.
        /// </summary>
        public MixinClassRefNode With(MixinFlags additionalFlags) => new MixinClassRefNode(ClassRefNode, this.MixinFlags | additionalFlags);
    }

    /// <summary>
    /// Extension methods to <see cref="MixinFlags"/>.
    /// </summary>
    public static class MixinFlagsExtensions
    {
        /// <summary>
        /// Gets value indicationg <see cref="MixinFlags.Synthesized"/> is set.
        /// </summary>
        public static bool IsSynthesized(this MixinFlags flags) => (flags & MixinFlags.Synthesized) != 0;

        /// <summary>
        /// Gets value indicationg <see cref="MixinFlags.CompleteAsInstanceMember"/> is set.
        /// </summary>
        public static bool CompleteAsInstanceMember(this MixinFlags flags) => (flags & MixinFlags.CompleteAsInstanceMember) != 0;

        /// <summary>
        /// Gets value indicationg <see cref="MixinFlags.CompleteAsStaticMember"/> is set.
        /// </summary>
        public static bool CompleteAsStaticMember(this MixinFlags flags) => (flags & MixinFlags.CompleteAsStaticMember) != 0;
    }
}
