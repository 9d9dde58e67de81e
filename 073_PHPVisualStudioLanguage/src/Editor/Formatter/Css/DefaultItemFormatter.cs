using Microsoft.WebTools.Languages.Shared.Text;

namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    using Microsoft.WebTools.Languages.Css.Format;
    using Microsoft.WebTools.Languages.Css.Parser;
    using Microsoft.WebTools.Languages.Css.TreeItems;
    using Microsoft.WebTools.Languages.Css.Tokens;
    using Microsoft.WebTools.Languages.Css.Utilities;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Default fallback CSS formatter.
    /// </summary>
    internal class DefaultItemFormatter : ICssItemFormatter
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultItemFormatter"/> class.
        /// </summary>
        internal DefaultItemFormatter()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the parse item types this formatter accepts.
        /// </summary>
        public virtual IEnumerable<Type> ItemTypes =>
            new Type[] { typeof(ParseItem) };

        /// <summary>
        /// Runs the formatter to format the given item.
        /// </summary>
        /// <param name="item">The parse item to format.</param>
        /// <param name="formatter">The formatter.</param>
        /// <returns>
        /// <c>true</c> if the formatter supports the item type; meaning that it has been formatted;
        /// <c>false</c> otherwise.
        /// </returns>
        public virtual bool Format(ParseItem item, CssFormatter formatter) =>
            Format(item, formatter, default(Casing));

        protected static bool Format(ParseItem item, CssFormatter formatter, Casing casing)
        {
            if (item is ComplexItem complexItem)
            {
                foreach (ParseItem child in complexItem.Children)
                {
                    formatter.FormatItem(child);
                }
            }
            else
            {
                // Only token items reach this branch; the cast gives null for anything else, and
                // AllowSpaceBeforeToken would then throw.
                if (!AllowSpaceBeforeToken(item as TokenItem))
                {
                    formatter.RemovePendingSpaces();
                }
                else if (FormatItemHelper.WhiteSpaceTypeBeforeItem(item) != WhiteSpaceType.NoWhiteSpace)
                {
                    formatter.EnsureSpaces(1);
                }

                formatter.AppendItem(item, casing);

                if (FormatItemHelper.WhiteSpaceTypeAfterItem(item) != WhiteSpaceType.NoWhiteSpace)
                {
                    formatter.EnsureSpaces(1);
                }
            }

            return true;
        }

        private static bool AllowSpaceBeforeToken(TokenItem tokenItem)
        {
            CssTokenType type = tokenItem.TokenType;
            // Commas and semicolons are written with no space before them; every other type keeps
            // the original whitespace reduced to a single space.
            return type < CssTokenType.Comma || type > CssTokenType.Semicolon;
        }

        #endregion
    }
}
