/*
 * Answers whether an element name belongs to a fixed list of element names, ignoring case. It
 * offers two extension overloads: one on IHtmlElement that uses its Name, and one on a plain
 * string.
 */
using System;

namespace Renvilia.VisualStudio.Html.Schemas
{
    public static class Helpers
    {
        /// <summary>
        /// Nine names stored as encoded resource strings and compared case-insensitively.
        /// </summary>
        private static readonly string[] emptyElements = new string[]
        {
            ResourceStrings.DecodeString(233566301),
            ResourceStrings.DecodeString(233566276),
            ResourceStrings.DecodeString(233567152),
            ResourceStrings.DecodeString(233567163),
            ResourceStrings.DecodeString(233567141),
            ResourceStrings.DecodeString(233567150),
            ResourceStrings.DecodeString(233567132),
            ResourceStrings.DecodeString(233567113),
            ResourceStrings.DecodeString(233567218)
        };

        /// <summary>
        /// Unlike the string overload, a null element throws instead of returning false.
        /// </summary>
        public static bool IsEmptyHtmlElement(this IHtmlElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(ResourceStrings.DecodeString(233567201));
            }
            return IsEmptyHtmlElement(element.Name);
        }

        public static bool IsEmptyHtmlElement(this string elementName)
        {
            if (string.IsNullOrEmpty(elementName))
            {
                return false;
            }
            // Array.Find returns null when nothing matches, so the negated null test is true
            // exactly when some entry equals the name, ignoring case.
            return !(null == Array.Find(emptyElements, item => string.Equals(item, elementName, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
