/*
 * Provides tree-walking helpers for the CSS parse tree. CollectTokens gathers leaf tokens
 * depth-first in child order. ItemFromRange descends through children to find the deepest item
 * that contains a text range. ComplexItemFromRange lifts that result to a container item.
 */
using Microsoft.WebTools.Languages.Css.Parser;
using Microsoft.WebTools.Languages.Css.TreeItems;
using Microsoft.WebTools.Languages.Css.TreeItems.Comments;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    internal static class ComplexItemExtensions
    {
        internal static void CollectTokens(this ComplexItem item, IList<TokenItem> tokens, bool ignoreComments)
        {
            // The check runs once for each complex item, so an entire comment subtree is skipped,
            // including comments found deeper in the recursion.
            if (ignoreComments && item is Comment)
            {
                return;
            }

            for (int i = 0, n = item.Children.Count; i < n; i++)
            {
                ParseItem child = item.Children[i];
                ComplexItem complexChild = child as ComplexItem;
                if (complexChild != null)
                {
                    CollectTokens(complexChild, tokens, ignoreComments);
                }
                else
                {
                    // Children that are neither complex items nor tokens are ignored.
                    TokenItem tokenChild = child as TokenItem;
                    if (tokenChild != null)
                    {
                        tokens.Add(tokenChild);
                    }
                }
            }
        }

        internal static ComplexItem ComplexItemFromRange(this ComplexItem item, int start, int length)
        {
            ParseItem parseItem = item.ItemFromRange(start, length);
            // A leaf result is replaced by its parent. A range that lies outside item gives null.
            return parseItem == null ? null : parseItem as ComplexItem ?? parseItem.Parent;
        }

        public static ParseItem ItemFromRange(this ComplexItem item, int start, int length)
        {
            ParseItem returnItem = null;
            if (item.ContainsRange(start, length))
            {
                returnItem = item;
                // The child just before the insertion index for start is the only candidate
                // checked. For example, with children starting at 0, 10 and 20 and a start of 12,
                // an index of 2 makes the child at 10 the candidate.
                int index = item.Children.FindInsertIndex(start, false);
                if (index > 0)
                {
                    ParseItem child = item.Children[index - 1];
                    // When the candidate does not contain the whole range, the current item
                    // remains the deepest match.
                    if (child.ContainsRange(start, length))
                    {
                        ComplexItem complexChild = child as ComplexItem;
                        returnItem = complexChild != null ? complexChild.ItemFromRange(start, length) : child;
                    }
                }
            }
            return returnItem;
        }
    }
}
