using System;
using System.Collections.Generic;
using System.Diagnostics;
using Renvilia.PHP.Nodes;

namespace Renvilia.PHP.CodeSense.Completion
{
    /// <summary>
    /// Represents a completion list item.
    /// Immutable struct.
    /// </summary>
    [DebuggerDisplay("{DisplayText,nq}")]
    public readonly struct NodeItem
    {
        #region Nested class: Flags

        /// <summary>
        /// Additional flags applied to an item.
        /// </summary>
        [Flags]
        public enum Flags : byte
        {
            /// <summary>
            /// No flags applied.
            /// </summary>
            None = 0x00,

            /// <summary>
            /// The item is not accessible. The item visuals will be grayed and the item will not provide Intellisense details when requested.
            /// </summary>
            IsInaccessible = 0x01,

            /// <summary>
            /// The item references a type that does not fall into current naming context (namespace import).
            /// </summary>
            IsNotInNamingContext = IsInaccessible | 0x02,

            /// <summary>
            /// The inserted text differs from the name of the item.
            /// </summary>
            ExplicitInsertionText = 0x04,

            /// <summary>
            /// The item is listed under a leading namespace separator and may be inserted fully qualified.
            /// </summary>
            FullyQualify = 0x08,

            /// <summary>
            /// The item is reached through an import alias of the naming context.
            /// </summary>
            IsAliased = 0x10,
            /// <summary>
            /// The node's own completion text is not used; the display text is inserted instead.
            /// </summary>
            DontCompleteText = 0x20,

            /// <summary>Names the language server uses for the flags above.</summary>
            AllowFQN = FullyQualify,
            ImportedAlias = IsAliased,
        }

        #endregion

        /// <summary>
        /// The item display text.
        /// </summary>
        public readonly string DisplayText;

        /// <summary>
        /// The referenced node.
        /// </summary>
        public readonly INode Node;

        /// <summary>
        /// Additional flags.
        /// </summary>
        public readonly Flags DisplayFlags;

        /// <summary>
        /// Initializes a new instance of the <see cref="NodeItem"/> struct.
        /// </summary>
        /// <param name="display">Display text.</param>
        /// <param name="node">The node referenced by the item.</param>
        /// <param name="flags">Additional item flags.</param>
        public NodeItem(string display, INode node, Flags flags = 0)
        {
            // Display text and node are stored as given; null is not rejected.
            DisplayText = display;
            Node = node;
            DisplayFlags = flags;
        }

        /// <summary>
        /// Copies this item with another display text.
        /// </summary>
        public NodeItem WithDisplayText(string display) => new NodeItem(display, Node, DisplayFlags);

        /// <summary>
        /// Copies this item with different flags.
        /// </summary>
        public NodeItem WithFlags(Flags flags) => new NodeItem(DisplayText, Node, flags);

        /// <summary>
        /// Whether item can be selected although it does not match the filter string.
        /// </summary>
        public bool AllowBestMatchSelect => true;
    }

    /// <summary>
    /// Used to display an array of <see cref="NodeItem"/> and the overloads of the first item.
    /// </summary>
    public struct NodeItems
    {
        /// <summary>
        /// The items.
        /// </summary>
        public NodeItem[] Items;

        /// <summary>
        /// Overloads for each of the <see cref="Items"/> must be one to one.
        /// </summary>
        public List<INode> Overloads;

        /// <summary>
        /// Gets the item count.
        /// </summary>
        public int Length => Items.Length;

        /// <summary>
        /// Gets the item at given index.
        /// </summary>
        public NodeItem this[int index] => Items[index];
    }
}
