using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.IntelliSense;
using PHP.VisualStudio.Language.Navigation;
using PHP.VisualStudio.Language.Nodes;

namespace PHP.VisualStudio.Language.Editor
{
    // This will be used to navigate to resolvable PHP symbols ( using Go to Definition )

    public class NavigableSymbolSource : INavigableSymbolSource
    {
        ITextView TextVew { get; }

        public NavigableSymbolSource( ITextView view, ITextBuffer buffer )
        {
            TextVew = view;
        }

        void IDisposable.Dispose()
        {
        }

        async Task<INavigableSymbol> INavigableSymbolSource.GetNavigableSymbolAsync(SnapshotSpan triggerSpan, CancellationToken token)
        {
            // Declarations and base-type names are not offered as navigable symbols. The symbol
            // span is the node's name span, not the trigger span.
            var info = CodeSenseHelpers.FindNodeAt(triggerSpan.Start, MatchMode.PositionInclusive | MatchMode.EnclosingOrPrevious);
            if (info != null && (info.Usage & (NodeUsage.Extends | NodeUsage.Implements | NodeUsage.IsDeclaration)) == 0)
            {
                return new NavigableSymbol(new SnapshotSpan(triggerSpan.Snapshot, info.NameSpan.Start, info.NameSpan.Length), info);
            }

            return null;
        }

        /// <summary>
        /// Represents symbol that can be navigated to definition.
        /// </summary>
        private sealed class NavigableSymbol : INavigableSymbol
        {
            public NavigableSymbol(SnapshotSpan span, ICodeSenseNodeInfo nodeinfo)
            {
                SymbolSpan = span;
                Nodeinfo = nodeinfo;
            }

            /// <summary>
            /// The span in the source text buffer that corresponds to the referenced symbol.
            /// </summary>
            public SnapshotSpan SymbolSpan { get; }

            /// <summary>
            /// Associated code sense info
            /// </summary>
            public ICodeSenseNodeInfo Nodeinfo { get; }

            /// <summary>
            /// indicating the types of relationships this symbol has with other symbols.
            /// </summary>
            public IEnumerable<INavigableRelationship> Relationships
            {
                get
                {
                    // Populate the relationships for this symbol
                    return new INavigableRelationship[] { PredefinedNavigableRelationships.Definition };
                }
            }

            /// <summary>
            /// Invoked when the symbol is navigated to.
            /// </summary>
            /// <param name="relationship"></param>
            public void Navigate( INavigableRelationship relationship )
            {
                var nodes = CodeSenseHelpers // or simply cast
                    .ResolveNodes(Nodeinfo)
                    .Select(n => n.OriginalNode).Where(n => !(n is IKeywordNode))
                    .OfType<INodeWithSpan>().ToArray();

                // Exactly one target navigates directly. Several targets open a results list.
                if (nodes != null && nodes.Length != 0)
                {
                    if (nodes.Length == 1)
                    {
                        NavigationHelpers.GoToDef(nodes[0].NodeSpan);
                    }
                    else
                    {
                        // Nodes that are not BaseNode are dropped here, so the list may be shorter
                        // than the target count.
                        NavigationHelpers.ShowFindSymbolResults(nodes.OfType<BaseNode>().ToArray(), $"{Nodeinfo}");
                    }
                }
            }
        }
    }
}
