/*
 * Two string helpers: one doubles every backslash, the other strips a single pair of surrounding
 * double quotes.
 */
using System;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    static class StringExtensions
    {
        public static string EscapeBackslashes(this string strToEscape)
        {
            return strToEscape.Replace(@"\", @"\\");
        }

        public static string UnquoteString(this string str)
        {
            if (!str.StartsWith("\"", StringComparison.Ordinal) || !str.EndsWith("\"", StringComparison.Ordinal))
            {
                // Not a valid quoted string
                return str;
            }
            // Example: "\"a b\"" becomes "a b".
            return str.Substring(1, str.Length - 2);
        }
    }

    
}
