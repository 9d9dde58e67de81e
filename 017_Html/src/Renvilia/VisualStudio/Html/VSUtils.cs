/*
 * Reads two editor options from the Visual Studio automation model through EnvDTE. GetOptionValue
 * looks up a property on an options page of an encoded category, and the two public properties
 * wrap it with encoded page and property names.
 */
using EnvDTE;

namespace Renvilia.VisualStudio.Html
{
    public static class VSUtils
    {
        /// <summary>
        /// Any failure in looking up or converting the value is swallowed and returns default(T):
        /// false for bool, null for string. The cast through dynamic lets the COM value convert at
        /// run time.
        /// </summary>
        private static T GetOptionValue<T>(string page, string propertyName)
        {
            T value = default(T);
            try
            {
                Properties properties = VisualStudioHelper.GetDte().get_Properties(ResourceStrings.DecodeString(233570228), page);
                Property property = properties.Item(propertyName);
                value = (T)(dynamic)property.Value;
            }
            catch
            {
            }
            return value;
        }

        public static bool HtmlAutoListMembers
        {
            get
            {
                return GetOptionValue<bool>(ResourceStrings.DecodeString(233570215), ResourceStrings.DecodeString(233570192));
            }
        }

        /// <summary>
        /// The option is read as text and counts as enabled unless it equals one encoded value.
        /// </summary>
        public static bool HtmlAutoInsertCloseTag
        {
            get
            {
                return GetOptionValue<string>(ResourceStrings.DecodeString(233570182), ResourceStrings.DecodeString(233570298)) != ResourceStrings.DecodeString(233570261);
            }
        }
    }
}
