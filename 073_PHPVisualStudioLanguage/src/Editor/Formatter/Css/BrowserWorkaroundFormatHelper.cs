namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    using Microsoft.WebTools.Languages.Css.Tokens;
    using Microsoft.WebTools.Languages.Css.TreeItems;
    using Microsoft.WebTools.Languages.Css.TreeItems.Selectors;
    using Microsoft.WebTools.Languages.Css.Parser;

    internal static class BrowserWorkaroundFormatHelper
    {
        /// <summary>
        /// HACK: Workaround for IE spaces workaround when inside a comment.  Example:
        /// 
        /// div /* Hide from ie5mac \*/ p
        /// {
        ///    padding-left: 10em;
        /// }
        /// 
        /// </summary>
        public static bool HandleSpacesBeforeComment(ParseItem item, CssFormatter formatter)
        {
            if (InternalCssTypeChecker.IsOfInternalCssType(item, "CommentTokenItem"))
            {
                ParseItem previousItem = item.PreviousSibling;
                if (previousItem != null &&
                    previousItem.AfterEnd == item.Start &&
                    item.Length == 2 &&
                    item.Text == @"\9")
                {
                    formatter.RemovePendingSpaces();
                    return true;
                }
            }
            else if (item.Parent is Selector)
            {
                ParseItem sibling = item.PreviousSibling;
                if (sibling != null && sibling.AfterEnd == item.Start)
                {
                    StyleSheet styleSheet = item.StyleSheet;
                    // Text is read from the character just before this item; a directly adjacent
                    // '>' child combinator gets no space inserted before the item.
                    if (styleSheet != null && styleSheet.TextProvider[sibling.AfterEnd - 1] == '>')
                    {
                        formatter.RemovePendingSpaces();
                        return true;
                    }
                }
            }
            else if (item.Parent is RuleSet)
            {
                ParseItem sibling = item.PreviousSibling;
                // A comment written directly after a selector with no gap is treated as handled
                // without adding or removing any spacing.
                if (sibling != null && sibling is Selector && sibling.AfterEnd == item.Start)
                {
                    // The Selectors formatter breaks them up if the grouping option desn't exist.
                    // There's no need to put a space after a comma.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        //  HACK: Workaround for Gecko spaces workaround when there's no space between
        // !important and a closing brace.  For example:
        // 
        // A {
        //    font-weight: bold !important;*/
        // }
        /// </summary>
        public static bool FormatDeclarationChild(Declaration decl, ParseItem child, CssFormatter formatter)
        {
            TokenItem tokenChild = child as TokenItem;
            // Only a closing brace that directly follows !important with no whitespace between is
            // kept tight; any other child returns false for normal formatting.
            if (tokenChild != null && tokenChild.TokenType == CssTokenType.CloseBrace &&
                decl.Important != null && tokenChild.PreviousSibling == decl.Important &&
                decl.Important.AfterEnd == tokenChild.Start)
            {
                formatter.RemovePendingSpaces();
                formatter.AppendItem(child, Microsoft.WebTools.Languages.Css.Format.Casing.Original);
                return true;
            }

            return false;
        }
    }
}
