using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    /// <summary>
    /// Pairs a type node with the mixin flags of the reference it was reached through.
    /// </summary>
    public readonly struct TypeNodeWithFlags
    {
        /// <summary>
        /// The type node, cannot be <c>null</c>.
        /// </summary>
        public readonly ITypeNode TypeNode;

        /// <summary>
        /// Alias and/or precedence if any.
        /// Valid only for mixin types.
        /// </summary>
        public readonly Nodes.MixinFlags MixinFlags;

        public QualifiedName QualifiedName => TypeNode.QualifiedName;

        public TypeNodeWithFlags(ITypeNode typeNode, Nodes.MixinFlags flags = Nodes.MixinFlags.None)
        {
            TypeNode = typeNode;
            MixinFlags = flags;
        }

        /// <summary>
        /// Tolerates a null node here, unlike QualifiedName, which dereferences it.
        /// </summary>
        public override string ToString() => TypeNode?.QualifiedName.ToString() ?? string.Empty;
    }
}
