namespace Renvilia.VisualStudio.Editor.Htmlx
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using Renvilia.PHP.Nodes;
    using Microsoft.VisualStudio.Language.Intellisense;
    using global::PHP.VisualStudio.Language.IntelliSense.QuickInfo;

    /// <summary>
    /// Completion item with image and display text.
    /// </summary>
    public class CompletionItem : Completion
    {
        /// <summary>
        /// Gets the <see cref="IEqualityComparer{T}"/> for Twig automatic completion.
        /// </summary>
        public new static readonly IEqualityComparer<CompletionItem> Comparer = new SmartyCompletionComparer();

        /// <summary>
        /// WPF Control with complete signature.
        /// </summary>
        public UIElement TooltipContent => TwigQuickInfoFactory.GetContent(_node, null, 0, null, null, false);

        /// <summary>
        /// Node represented by the completion item
        /// </summary>
        public INode Node => _node;

        /// <summary>   
        /// Default is DisplayText of node
        /// </summary>
        public override string Description
        {
            // Falls back to the node name when no description was set.
            get => base.Description ?? _node.Name;
            set => base.Description = value;
        }

        /// <summary>
        /// Gets or sets the image.
        /// </summary>
        public override ImageSource IconSource
        {
            get
            {
                var image = base.IconSource;
                if (image == null)
                {
                    // The glyph is fetched once and stored in the base property, so later reads
                    // reuse it.
                    base.IconSource = image = TwigQuickInfoFactory.GetGlyph(_node);
                }

                return image;
            }

            set => base.IconSource = value;
        }

        private readonly INode _node;

        /// <summary>
        /// Initializes a new instance of the <see cref="CompletionItem" /> class.
        /// </summary>
        /// <param name="node">The display text.</param>
        public CompletionItem(INode node) : base(node.Name) => _node = node;

        /// <summary>
        /// Defines which element should be regarded as equal in completion provider.
        /// </summary>
        private sealed class SmartyCompletionComparer : IEqualityComparer<CompletionItem>
        {
            /// <summary>
            /// Items count as equal on display text alone, so entries from different nodes with the
            /// same name collapse into one.
            /// </summary>
            public bool Equals(CompletionItem x, CompletionItem y)
            {
                return x.DisplayText == y.DisplayText;
            }

            public int GetHashCode(CompletionItem obj)
            {
                // Must stay consistent with Equals; hashing anything besides DisplayText would
                // break de-duplication.
                return obj.DisplayText.GetHashCode();
            }
        }

    }
}
