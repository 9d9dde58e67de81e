namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    using Microsoft.WebTools.Languages.Css.Format;
    using Microsoft.WebTools.Languages.Css.Parser;
    using Microsoft.WebTools.Languages.Css.TreeItems;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// CSS declaration formatter.
    /// </summary>
    internal class DeclarationFormatter : ICssItemFormatter
    {
        /// <summary>
        /// Gets the parse item types this formatter accepts.
        /// </summary>
        public virtual IEnumerable<Type> ItemTypes =>
            new Type[] { typeof(Declaration) };

        /// <summary>
        /// Runs the formatter to format the given item.
        /// </summary>
        /// <param name="item">The parse item to format.</param>
        /// <param name="formatter">The formatter.</param>
        /// <returns>
        /// <c>true</c> if the formatter supports the item type; meaning that it has been formatted;
        /// <c>false</c> otherwise.
        /// </returns>
        public virtual bool Format(ParseItem item, CssFormatter formatter)
        {
            Declaration decl = item as Declaration;
            if (decl == null)
            {
                return false;
            }

            // The indent level is captured before the children change it, so that overrides of
            // FormatDefaultChild can indent relative to the start of the declaration.
            int initialIdentLevel = formatter.IndentLevel;

            foreach (ParseItem child in decl.Children)
            {
                //First look for workaround tokens...
                if (BrowserWorkaroundFormatHelper.FormatDeclarationChild(decl, child, formatter))
                {
                    continue;
                }

                if ((decl.Colon == child) || (decl.Semicolon == child) || (decl.Important == child))
                {
                    // The colon, semicolon and !important stick to the preceding text and are
                    // followed by a single space.
                    formatter.RemovePendingSpaces();
                    formatter.AppendItem(child, default(Casing));
                    formatter.EnsureSpaces(1);
                }
                else if (decl.PropertyName == child)
                {
                    formatter.EnsureSpaces(1);
                    formatter.AppendItem(child, formatter.Options.PropertyNameCasing);
                    formatter.EnsureSpaces(1);
                }
                else if (decl.GetInternalPropertyValue<TokenItem>("Bang") == child)
                {
                    formatter.EnsureSpaces(1);
                    formatter.AppendItem(child, default(Casing));
                }
                else
                {
                    FormatDefaultChild(child, formatter, initialIdentLevel);
                }
            }

            return true;
        }

        internal virtual void FormatDefaultChild(
            ParseItem child, CssFormatter formatter, int initialIndentLevel
            ) => formatter.FormatItem(child);
    }
}
