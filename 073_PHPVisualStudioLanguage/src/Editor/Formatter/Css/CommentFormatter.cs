/*
 * Lays out CSS comments in three steps. First, the browser-workaround helper may take over the
 * spacing before the comment; otherwise the formatter adds blank lines when the source had a line
 * break there, or a single space. Then the comment is appended with its original casing. Finally,
 * a line break follows only when neither compact formatting nor the legacy same-line layout
 * applies. The legacy layout is chosen when the comment directly precedes a rule block whose brace
 * is not placed on a new line, or a block that is itself compact.
 */
namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    using System;
    using System.Collections.Generic;
    using Microsoft.WebTools.Languages.Css.Format;
    using Microsoft.WebTools.Languages.Css.Tokens;
    using Microsoft.WebTools.Languages.Css.TreeItems;
    using Microsoft.WebTools.Languages.Css.TreeItems.Comments;
    using Microsoft.WebTools.Languages.Css.Parser;

    internal sealed class CommentFormatter : ICssItemFormatter
    {
        #region ICssItemFormatter Members

        public IEnumerable<Type> ItemTypes
        {
            get
            {
                return new Type[] { typeof(Comment) };
            }
        }

        public bool Format(ParseItem item, CssFormatter formatter)
        {
            bool useCompactFormatting = formatter.UseCompactBlockFormatting(item);
            bool nextItemIsBlock = item.NextSibling is RuleBlock;
            bool useLegacyFormatting = false;

            if (nextItemIsBlock)
            {
                if ((formatter.Options.BlockBracePosition != BracePosition.NewLine) || formatter.UseCompactBlockFormatting(item.NextSibling))
                {
                    useLegacyFormatting = true;
                }
            }

            if (InternalCssTypeChecker.IsOfInternalCssType(item, "CommentTokenItem"))
            {
                // The Comment property is not public, so it is read by name through
                // InternalPropertyAccessor; a null result leaves the legacy decision unchanged.
                TokenItem token = InternalPropertyAccessor.GetInternalPropertyValue<TokenItem>(item, "Comment");
                if (token != null)
                {
                    // Comments reached through the internal CommentTokenItem type that are not block
                    // comments never use the legacy same-line layout.
                    if (token.TokenType != CssTokenType.BlockComment)
                    {
                        useLegacyFormatting = false;
                    }
                }
            }

            bool isOnStylesheet = (item.Parent is StyleSheet);
            int blankLinesBetweenNodes;
            // A true result means the workaround helper has already settled the spacing before the
            // comment, so nothing more is added.
            if (!BrowserWorkaroundFormatHelper.HandleSpacesBeforeComment(item, formatter))
            {
                if (!useCompactFormatting && FormatItemHelper.WhiteSpaceTypeBeforeItem(item, out blankLinesBetweenNodes) == WhiteSpaceType.NewLine)
                {
                    // Nested comments always get exactly one line break, while stylesheet-level
                    // comments keep the blank-line count reported for the source.
                    formatter.EnsureBlankLines(!isOnStylesheet ? 1 : blankLinesBetweenNodes);
                }
                else if (formatter.TextLength != 0)
                {
                    formatter.EnsureSpaces(1);
                }
            }

            formatter.AppendItem(item, Microsoft.WebTools.Languages.Css.Format.Casing.Original);

            if (!useCompactFormatting && !useLegacyFormatting && FormatItemHelper.WhiteSpaceTypeAfterItem(item, out blankLinesBetweenNodes) == WhiteSpaceType.NewLine)
            {
                formatter.EnsureBlankLines(!isOnStylesheet ? 1 : blankLinesBetweenNodes);
            }
            else
            {
                // Compact, legacy and same-line comments are followed by a single space instead of
                // a line break.
                formatter.EnsureSpaces(1);
            }

            return true;
        }

        #endregion
    }
}
