/*
 * Wraps a parsed template node as an editor completion item. The constructor works out the shown
 * and inserted text from the kind of node. The tooltip and glyph are built from the node on
 * demand, and a shared comparer treats items with equal display text as the same entry.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.IntelliSense;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using Renvilia.PHP.Nodes.Project;
using Renvilia.Twig.Parser;

namespace Renvilia.VisualStudio.Twig.Code
{
    internal sealed class TwigCompletion : Completion
    {
        private readonly INode _node;

        public TwigCompletion(INode node) : base(node.Name)
        {
            _node = node;

            // Macros return early, so the function branch below never rewrites their text.
            if (_node is TwigMacroNode)            
            {
                DisplayText = InsertionText = _node.Name.ShortMacroName();
                return;
            }

            if (_node.Kind == NodeKind.Function)
            {
                // Tries the short filter name, then the short function name, then the full name,
                // and takes the first that is not null. Nodes of other kinds keep the full name
                // given to the base constructor.
                var name = _node.Name.ShortFilterName() ?? _node.Name.ShortFunctionName() ?? _node.Name;
                string displayText = name;

                this.InsertionText = name;
                this.DisplayText = displayText;
            }
        }
        public static TwigCompletion NodeToComplation(INode node)
        {
            var comp = new TwigCompletion(node);

            return comp;
        }

        public INode Node { get { return _node; } }

        public UIElement TooltipContent
        {
            get { return QuickInfoContentFactory.GetContent(_node); }
        }

        public override string Description
        {
            get
            {
                return base.Description ?? _node.Name;
            }
            set
            {
                base.Description = value;
            }
        }

        public override ImageSource IconSource 
        {
            get
            {
                // The glyph is looked up once and stored in the base property. If the lookup gives
                // null, it is tried again on the next read.
                var icon = base.IconSource;
                if (icon == null) base.IconSource = icon = QuickInfoContentFactory.GetGlyph(_node);
                return icon; 
            }
            set
            {
                base.IconSource = value;
            }
        }

        /// <summary>
        /// Equality and hashing use DisplayText alone, so two nodes whose short names match count
        /// as one entry.
        /// </summary>
        public static readonly IEqualityComparer<TwigCompletion> Comparer = new SmartyCompletionComparer();
        private sealed class SmartyCompletionComparer : IEqualityComparer<TwigCompletion>
        {
            public bool Equals(TwigCompletion x, TwigCompletion y)
            {
                return x.DisplayText == y.DisplayText;
            }

            public int GetHashCode(TwigCompletion obj)
            {
                return obj.DisplayText.GetHashCode();
            }
        }
    }
}
