using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Renvilia.PHP.ProjectEvents
{
    /// <summary>
    /// File mask matching for event bindings.
    /// </summary>
    public static class WildcardExtensions
    {
        /// <summary>
        /// Whether the path matches a mask with '*' (any run of characters) and '?' (one character),
        /// ignoring case. A mask without a directory separator is matched against the file name, so
        /// "*.php" and "index.php" match "C:\site\index.php"; a mask with one is matched against the
        /// whole path.
        /// </summary>
        public static bool IsWildcardMatch(this string path, string wildcard)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (wildcard == null) throw new ArgumentNullException(nameof(wildcard));

            var subject = wildcard.IndexOfAny(new[] { '\\', '/' }) < 0 ? Path.GetFileName(path) : path;
            var pattern = "^" + Regex.Escape(wildcard).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";

            return Regex.IsMatch(subject, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
