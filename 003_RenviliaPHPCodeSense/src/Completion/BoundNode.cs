using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.CodeSense.Completion
{
    /// <summary>
    /// A language element with binding context.
    /// </summary>
    public readonly struct BoundNode : IEquatable<BoundNode>
    {
        /// <summary>
        /// These members dereference OriginalNode and throw on default(BoundNode).
        /// </summary>
        public string Name => OriginalNode.Name;
        public string Summary => OriginalNode.Summary;
        public NodeKind Kind => OriginalNode.Kind;
        public INode Original => this.OriginalNode;

        /// <summary>
        /// Gets the original node bound in the context in which it was found.
        /// </summary>
        public INode OriginalNode { get; }

        /// <summary>
        /// Specifies type bindings.
        /// </summary>
        public ICallSiteContext Binding { get; }

        /// <summary>
        /// Check if binding has been defined to the original node.
        /// </summary>
        public bool IsValid => OriginalNode != null && Binding != null;

        /// <summary>
        /// Creates new bound element.
        /// </summary>
        public BoundNode(INode node, ICallSiteContext binding = null)
        {
            this.OriginalNode = node ?? throw new ArgumentNullException(nameof(node));
            // A null binding becomes the shared empty context, so IsValid is false only for
            // default(BoundNode).
            this.Binding = binding ?? EmptyCallSiteContext.GetOrCreate();
        }

        /// <summary>
        /// Creates new bound element without binding.
        /// </summary>
        public static BoundNode Create(INode node)
        {
            return new BoundNode(node, null);
        }

        /// <summary>
        /// Creates new bound element.
        /// </summary>
        public static BoundNode Create(INode node, ICallSiteContext binding)
        {
            return new BoundNode(node, binding);
        }

        bool IEquatable<BoundNode>.Equals(BoundNode other)
        {
            // Two default instances are equal, and a default instance never equals a constructed
            // one.
            if (!this.IsValid)
                return !other.IsValid;

            return
                this.OriginalNode.Equals(other.OriginalNode) &&
                this.Binding.Equals(other.Binding);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is BoundNode bn)
                return ((IEquatable<BoundNode>)this).Equals(bn);

            return false;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Throws on default(BoundNode), although Equals accepts it.
            return this.OriginalNode.GetHashCode() ^ this.Binding.GetHashCode();
        }

        #region CallSiteContext

        public bool TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            return this.Binding.TryBindTemplateType(tname, ctx, out tmask);
        }

        #endregion

        #region Unalias

        /// <summary>
        /// If this instance wraps an instance of <see cref="IAliasedNode"/>,
        /// returns unaliased <see cref="BoundNode"/>.
        /// </summary>
        public BoundNode Unalias()
        {
            BoundNode current = this;

            // Limits alias chains to 8 hops, so a cyclic alias cannot loop forever.
            const int MAX = 8;
            const int TypeKindMask = 554;
            int i = MAX;

            while (current.OriginalNode is IAliasedNode nalias)
            {
                // Stops when the aliased node's kind differs from the current one in the bits of
                // TypeKindMask.
                if (i-- <= 0 || (((int)nalias.Original.Kind & TypeKindMask) != ((int)current.Kind & TypeKindMask)))
                {
                    // max depth reached, or the alias refers to a different kind of node
                    break;
                }

                // Each hop keeps the binding of the starting node, not a binding from the alias.
                current = new BoundNode(nalias.Original, this.Binding);
            }

            //
            return current;
        }

        #endregion
    }

    /// <summary>
    /// Comparer of bound node's nodes only.
    /// </summary>
    public class BoundNodeComparerByOriginalNode : IEqualityComparer<BoundNode>
    {
        private BoundNodeComparerByOriginalNode() { }

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static BoundNodeComparerByOriginalNode Instance { get; } = new BoundNodeComparerByOriginalNode();

        public bool Equals(BoundNode x, BoundNode y)
        {
            // Compares by reference only; the binding is ignored, so one node bound in two
            // contexts counts as equal.
            return object.ReferenceEquals(x.OriginalNode, y.OriginalNode);
        }

        public int GetHashCode(BoundNode obj)
        {
            // Hashing through GetHashCode is consistent with reference equality only if INode does
            // not override it.
            return obj.OriginalNode == null ? 0 : obj.OriginalNode.GetHashCode();
        }
    }
}
