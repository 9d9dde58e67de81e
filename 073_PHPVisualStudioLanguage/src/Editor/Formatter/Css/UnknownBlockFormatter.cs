/*
 * Formats the CSS parser's internal UnknownBlock items by appending them unchanged. It ensures a
 * single space before and after wherever the source had whitespace there, then reports true.
 */
using System;
using System.Collections.Generic;
using Microsoft.WebTools.Languages.Css.Parser;

namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    internal sealed class UnknownBlockFormatter : ICssItemFormatter
    {
        public IEnumerable<Type> ItemTypes => new[] { InternalCssTypeChecker.GetInternalCssType("UnknownBlock") };

        public bool Format(ParseItem item, CssFormatter formatter)
        {
            if (FormatItemHelper.WhiteSpaceTypeBeforeItem(item) != WhiteSpaceType.None)
            {
                formatter.EnsureSpaces(1);
            }

            formatter.AppendItem(item);

            if (FormatItemHelper.WhiteSpaceTypeAfterItem(item) != WhiteSpaceType.None)
            {
                formatter.EnsureSpaces(1);
            }

            return true;
        }
    }
}
