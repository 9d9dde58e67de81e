using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.TestAdapter
{
    public static class StringUtils
    {
        /// <summary>
        /// Removes paths from given string.
        /// </summary>
        /// <param name="paths">Values to be removed. Case insensitive.</param>
        public static string RemovePaths(this string str, string[] paths)
        {
            // normalize paths
            str = str.Replace('/', '\\');

            // remove values
            foreach (var remove in paths)
            {
                var path = remove.Replace('/', '\\');
                var index = str.IndexOf(path, StringComparison.OrdinalIgnoreCase);

                // Searching restarts after each removal, so text joined by a removal is removed
                // too. For example, removing "ab" from "aabb" gives "ab" and then "".
                while (index != -1)
                {
                    str = str.Remove(index, path.Length);

                    index = str.IndexOf(path, StringComparison.OrdinalIgnoreCase);
                }
            }

            return str;
        }

        public static bool StartsWithOrdinal(this string str, string pattern)
        {
            return str.StartsWith(pattern, StringComparison.Ordinal);
        }

        public static bool StartsWithOrdinalIgnoreCase(this string str, string pattern)
        {
            return str.StartsWith(pattern, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EndsWithAny(this string str, string[] values, StringComparison comparison)
        {
            // An empty values array gives false.
            foreach (var p in values)
                if (str.EndsWith(p, comparison))
                    return true;

            return false;
        }

        /// <summary>
        /// Makes a test name fit as the last part of a fully qualified test name, where dots separate
        /// the parts: the dots of the name (as in Pest descriptions) become underscores.
        /// </summary>
        public static string NormalizeTestNameForFQN(this string name)
        {
            return name.Replace('.', '_');
        }

        /// <summary>
        /// Trims occurences of @prefix at start of string @str.
        /// </summary>
        public static string TrimStart(this string str, string prefix)
        {
            // When the prefix is absent this returns null, not str. Only one occurrence is
            // removed, case-sensitively.
            if (StringUtils.StartsWithOrdinal(str, prefix))
            {
                return str.Substring(prefix.Length);
            }
            else
            {
                return null;
            }
        }
    }
}
