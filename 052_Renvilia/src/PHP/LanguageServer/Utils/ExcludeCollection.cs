using System;
using System.Collections;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Refactoring;

namespace Renvilia.PHP.LanguageServer.Utils
{
    /// <summary>
    /// Describes file or folder exclusion rules for files scans.
    /// </summary>
    public sealed class ExcludeCollection : IReadOnlyExcludeCollection
    {
        /// <summary>List of strings that should be always ignore regardless user settings.</summary>
        private readonly string[] defaultIgnoredFolders;

        /// <summary>List of exclusions by file (directory) name.</summary>
        private readonly ReadOnlySpanCharSet excludedByDirName = new ReadOnlySpanCharSet(StringComparison.Ordinal);

        /// <summary>Defines subpath patterns.</summary>
        private readonly List<SubPathMatchCallback> excludedByPattern = new List<SubPathMatchCallback>();

        /// <summary>An empty collection.</summary>
        public ExcludeCollection(string[] defaultIgnoredFolders = null)
        {
            // Default folders are kept so Clear can restore them.
            this.defaultIgnoredFolders = defaultIgnoredFolders ?? Array.Empty<string>();
            Clear();
        }

        /// <summary>
        /// Adds an exclude pattern or file name to this collection.
        /// </summary>
        public void AddExclude(string exclude)
        {
            // skip invalid input
            if (string.IsNullOrEmpty(exclude) || exclude == "." || exclude == "..")
            {
                return;
            }

            // path {a,b,c,...} => AddExclude("a"), AddExclude("b"), ...
            var i = exclude.IndexOf('{');
            if (i >= 0)
            {
                var j = exclude.IndexOf('}', i);

                if (j >= 0)
                {
                    // Each brace alternative is expanded. For example, "x/{a,b}" adds "x/a" and
                    // "x/b". Only the first brace group is expanded per call, and recursion
                    // handles any later groups. Without a closing '}', nothing is added.
                    var set = exclude.Substring(i + 1, j - i - 1).Split(',', StringSplitOptions.RemoveEmptyEntries);

                    // recursive:
                    for (int k = 0; k < set.Length; k++)
                    {
                        AddExclude(exclude.Substring(0, i) + set[k] + exclude.Substring(j + 1));
                    }
                }

                return;
            }

            // "**/ExcludePath" -> "ExcludePath"
            if (exclude.Length > 3 && exclude[0] == '*' && exclude[1] == '*' && PathUtils.IsSlash(exclude[2]))
            {
                var name = exclude.Substring(3).TrimEnd('/').TrimEnd('\\');
                if (name.IndexOfAny(s_specialChars) < 0)
                {
                    excludedByDirName.TryAdd(name.AsSpan());
                }
            }

            // The pattern is still added as a matcher, even when it was also indexed by directory
            // name.
            if (SubPathMatchFactory.TryCreateMatcher(exclude.AsSpan(), out var matcher))
            {
                excludedByPattern.Add(matcher);
            }
        }

        /// <summary>
        /// Adds <paramref name="excludes"/> to this collection.
        /// </summary>
        /// <param name="excludes">Excludes collection.</param>
        public void AddExcludes(IEnumerable<string> excludes)
        {
            //append user defined excludes
            foreach (var exclude in excludes)
            {
                AddExclude(exclude);
            }
        }

        /// <summary>
        /// Risets the collection to its initial state.
        /// </summary>
        public void Clear()
        {
            excludedByDirName.Clear();
            excludedByDirName.TryAddRange(defaultIgnoredFolders);

            excludedByPattern.Clear();
        }

        /// <summary>
        /// Perform lookup over patterns if given folder path should be excluded.
        /// </summary>
        /// <param name="subpath">Subpath that is evaluated against patterns.</param>
        /// <returns><c>True</c> if <paramref name="subpath"/> should be excluded.</returns>
        public bool IsExcluded(ReadOnlySpan<char> subpath)
        {
            // The fast per-segment name check runs before the pattern callbacks.
            var segments = SubPathMatchFactory.EnumerateSegmentsShort(subpath);
            while (segments.MoveNext())
            {
                if (excludedByDirName.Contains(segments.Current))
                    return true;
            }

            for (var i = 0; i < excludedByPattern.Count; i++)
            {
                if (excludedByPattern[i](subpath))
                    return true;
            }

            return false;
        }

        /// <summary>Contains some special path characters.</summary>
        private static readonly char[] s_specialChars = ['*', '?', '/', '\\', '{', '['];
    }
}
