/*
 * Formats brace blocks. Format casts the matched item to a complex item and passes all of its
 * children, from index 0 up to the child count, to a block helper. The helper is built fresh on
 * every call through an overridable factory method.
 */
using System;
using System.Collections.Generic;
using Microsoft.WebTools.Languages.Css.TreeItems;
using Microsoft.WebTools.Languages.Css.Parser;

namespace PHP.VisualStudio.Language.Editor.Formatter.Css
{
    /// <summary>
    /// This formatter takes care of BlockItems (all the curly braces)
    /// </summary>
    internal class BlockFormatter : ICssItemFormatter
    {
        #region ICssItemFormatter Members

        public IEnumerable<Type> ItemTypes
        {
            get
            {
                return new Type[] { typeof(BlockItem) };
            }
        }

        public bool Format(ParseItem item, CssFormatter formatter)
        {
            FormatBlockHelper helper = this.CreateFormatBlockHelper(formatter);
            // The cast assumes every registered item type derives from ComplexItem; any other item
            // would throw an InvalidCastException here.
            ComplexItem complexItem = (ComplexItem)item;
            helper.FormatBlock(complexItem, 0, complexItem.Children.Count);
            return true;
        }

        /// <summary>
        /// Subclasses override this to supply a specialised helper, which is then used for the
        /// whole block.
        /// </summary>
        protected virtual FormatBlockHelper CreateFormatBlockHelper(CssFormatter formatter)
        {
            return new FormatBlockHelper(formatter);
        }

        #endregion
    }
}
