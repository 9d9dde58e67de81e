using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Renvilia.Utils.EditorConfig
{
    /// <summary>
    /// Turns section patterns into match predicates. Common shapes use cheap string checks, and
    /// only the rest are compiled to a Regex.
    /// </summary>
    internal static class GlobHelper
    {
        /// <summary>
        /// Any of these characters rules out the plain-name shortcut.
        /// </summary>
        static readonly char[] s_globChars = new[] { '\\', '/', '*', '?', '[', '{' };

        /// <summary>
        /// Checks if given <paramref name="c"/> is either <c>\</c> or <c>/</c>.
        /// </summary>
        static bool IsDirectorySeparator(this char c) => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;

        /// <summary>
        /// Determines if path is matching the given glob.
        /// </summary>
        public delegate bool MatchDelegate(string path, int start);

        /// <summary>
        /// Predicates are cached per pattern, ignoring case, for the whole process, and are shared
        /// by all workspaces.
        /// </summary>
        static readonly ConcurrentDictionary<string, MatchDelegate> s_globcache = new ConcurrentDictionary<string, MatchDelegate>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Converts glob to predicate that can be used to match files.
        /// </summary>
        public static MatchDelegate GlobToPredicate(string glob) => s_globcache.GetOrAdd(glob, _glob => GlobToPredicateFactory(_glob));

        /// <summary>
        /// Gets predicate that checks whether the given name is within the path.
        /// </summary>
        static MatchDelegate GetPathContainsNamePredicate(string name)
        {
            // An empty name never matches.
            if (string.IsNullOrEmpty(name)) return (path, start) => false;

            return (path, start) =>
            {
                // Keeps searching past hits that are not whole segments. For "src" in
                // "C:\mysrc\src\a.cs", the hit inside "mysrc" is rejected and the next one
                // accepted.
                while (start < path.Length)  // to check also double path separator
                {
                    var i = path.IndexOf(name, start, StringComparison.InvariantCultureIgnoreCase);
                    if (i < 0) break;

                    start = i + name.Length;

                    // The hit must be a whole path segment, bounded by a separator or the string
                    // ends.
                    if ((i == 0 || IsDirectorySeparator(path[i - 1])) && (start == path.Length || IsDirectorySeparator(path[start])))
                    {
                        return true;
                    }
                }
                return false;
            };
        }

        /// <summary>
        /// Converts glob to predicate that can be used to match files.
        /// </summary>
        static MatchDelegate GlobToPredicateFactory(string glob)
        {
            // A leading separator is dropped so "/a" and "a" match the same paths.
            if (glob.Length != 0 && IsDirectorySeparator(glob[0]))
                glob = glob.Substring(1);   // "{/a/,/b/,/c/d/}" are equal

            // Empty, "." and ".." never match.
            if (string.IsNullOrEmpty(glob) || glob == "." || glob == "..")
                return (path, start) => false;

            if (glob == "**" || glob == "**/*" || glob == "**/" || glob == @"**\" || glob == "" || glob == "*" || glob == "*.*")
                return (path, start) => true;

            // PERF: preforms worse than optimized regex
            if (glob.Length > 2 && glob.StartsWith("*.") && glob.IndexOfAny(s_globChars, 2) < 0)
            {
                // "*.cs" gives ".cs", matched at the end of the whole path. The start offset is
                // ignored.
                var extension = glob.Substring(1);
                return (path, start) => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
            }

            // PERF: regex not needed if no special chars
            if (glob.IndexOfAny(s_globChars) < 0)
            {
                // A plain name such as "bin" matches a segment anywhere in the path, so a folder
                // name covers every file beneath it.
                return GetPathContainsNamePredicate(glob);
            }
            // PERF: regex not needed if "**/" and no other special chars left
            if (glob.Length > 3 && glob.StartsWith("**") && IsDirectorySeparator(glob[2]))
            {
                // **/ followed by any non glob char:
                if (glob.IndexOfAny(s_globChars, 3) < 0)
                {
                    var name = glob.Substring(3);
                    return GetPathContainsNamePredicate(name);
                }
                // optimize "**/*..."
                if (glob.Length > 5 && glob[3] == '*' && glob[4] == '.' && glob.IndexOfAny(s_globChars, 5) < 0)
                {
                    // Any number of directories followed by *.ext:
                    var extension = glob.Substring(4);
                    return (path, start) => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
                }
            }

            // check whether the first element can be strictly matched to the start of a path:
            var i = glob.IndexOfAny(new[] { '/', @"\"[0] }, 1);  // check the first path segment
            if (i > 0 && glob.IndexOfAny(s_globChars, 0, i) < 0)
            {
                var more = glob.Substring(i + 1);
                if (more == "**" || more == "*" || more == "")
                {
                    return GetPathContainsNamePredicate(glob.Remove(i));    // just resolve whehter the path starts with given glob
                }
            }

            // then use regular Regex:
            try
            {
                // Fallback for everything else. A pattern that is not a valid regex never matches.
                var regex = GlobToRegex(glob);
                return regex.IsMatch;
            }
            catch
            {
                // invalid regex
                return (path, start) => false;

            }
        }

        /// <summary>
        /// Converts glob to regular expression that can be used to match full file paths.
        /// </summary>
        public static Regex GlobToRegex(string glob)
        {
            // An empty pattern throws.
            if (string.IsNullOrEmpty(glob)) throw new ArgumentException();

            var braceCount = 0;
            var result = new StringBuilder(glob.Length + 4);

            for (int i = 0; i < glob.Length; i++)
            {
                switch (glob[i])
                {
                    case '/':
                    case '\\':
                        // Either separator matches either separator.
                        result.Append(@"[/\\]");
                        break;

                    case '*':
                        // treat multiple '*' as one
                        if (i + 1 < glob.Length && glob[i + 1] == '*')
                        {
                            // "**" becomes ".*" and crosses folders.
                            i++;
                            result.Append(".*");
                        }
                        else
                        {
                            // same as "[^/]+" but / and \
                            result.Append(@"[^/\\]+");
                        }
                        break;

                    case '{':
                        // Braces become groups, and commas inside them become alternatives. For
                        // example, "{a,b}" becomes "(a|b)", while commas outside braces are
                        // dropped.
                        result.Append('(');
                        braceCount++;
                        break;

                    case '}':
                        result.Append(')');
                        braceCount--;
                        break;

                    case ',':
                        if (braceCount > 0) result.Append('|');
                        break;

                    case '?':
                        result.Append(@"[^/\\]");
                        break;

                    // escaped characters:
                    case '(':
                    case ')':
                    case '.':
                    case '+':
                    case '^':
                    case '$':
                    case '|':
                        result.Append('\\');
                        result.Append(glob[i]);
                        break;

                    default:
                        result.Append(glob[i]);
                        break;
                }
            }

            // The result is not anchored at the start, so IsMatch finds the pattern anywhere from
            // the given start offset; the match must end at a separator or the end of the path.
            result.Append(@"(?=[/\\]|$)");
            return new Regex(result.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}
