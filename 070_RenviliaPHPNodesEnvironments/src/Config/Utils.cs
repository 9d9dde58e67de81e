using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Frameworks;

namespace Renvilia.PHP.Nodes.Environments.Config
{
    public static class Utils
    {
        public static void AddIfNotNull(this IList<PHPConfigIssue> issues, PHPConfigIssue issue)
        {
            if (issue != null)
            {
                issues.Add(issue);
            }
        }

        #region Helper methods to handle path

        /// <summary>
        /// Check if the given path is a directory and exists.
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        internal static bool IsDirectory(string directoryPath)
        {
            // File.GetAttributes throws when the path does not exist, so callers must handle a
            // missing path themselves; this never returns false for it.
            FileAttributes attributes = File.GetAttributes(directoryPath);
            return (attributes & FileAttributes.Directory) == FileAttributes.Directory;
        }

        /// <summary>
        /// Checks if the given path is absolute.
        /// </summary>
        /// <param name="path">The path to check if it is an absolute path. This could be a file or a directory path.</param>
        /// <param name="isFile">True if the path is a file path. False if it is a directory path.</param>
        /// <returns>True if the given path is absolute and the directory exists.</returns>
        internal static bool IsAbsoluteFilePath(string path, bool isFile)
        {
            // Environment variables are expanded only for the existence check; the rooted test
            // below runs on the unexpanded path, so "%WINDIR%\php" counts as not absolute.
            var expandedPath = Environment.ExpandEnvironmentVariables(path);

            try
            {
                // For a file path only its parent directory must exist, not the file itself.
                return Path.IsPathRooted(path) && Directory.Exists(isFile ? Path.GetDirectoryName(expandedPath) : expandedPath);
            }
            catch
            {
                // there may be a problem when mapping each character in path to a UTF-16 code unit. It is very unlikely to happen, but just in case.
                return false;
            }
        }

        // unquote command-line argument
        internal static string RemoveDoubleQuotesWrap(string quotedString)
        {
            // Both ends must be the double-quote character, and at least two characters are
            // needed, so a lone quote is returned as is.
            if (quotedString != null &&
                quotedString.Length >= 2 &&
                quotedString[0] == '\"' &&
                quotedString[0] == quotedString[quotedString.Length - 1])
            {
                // Only one pair of quotes is removed: "\"\"a\"\"" yields "\"a\"".
                return quotedString.Substring(1, quotedString.Length - 2);
            }
            else
            {
                return quotedString;
            }
        }

        internal static string GetFileNameSafe(string value)
        {
            if (value == null)
                return String.Empty;

            // Only leading and trailing invalid path characters are trimmed; ones inside the value
            // stay.
            value = value.Trim(Path.GetInvalidPathChars());
            int sub = value.Length;
            int i = sub;
            // Scans backwards to the last separator, including the volume colon, so "C:name.ini"
            // yields "name.ini" and "C:\\php\\" yields an empty string.
            while (--i >= 0)
            {
                char ch = value[i];
                if (ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar || ch == Path.VolumeSeparatorChar)
                {
                    return value.Substring(i + 1, sub - i - 1);
                }
            }
            return value;
        }

        /// <summary>
        /// Upgrades a string to a double-quoted string by chaining together a double-quote. For example <c>"MyStrRing."</c>.
        /// </summary>
        /// <param name="value">String to be double-quote wrapped.</param>
        /// <returns>Double-qoute wrapped string.</returns>
        internal static string DoubleQuotesWrap(string value)
        {
            // No escaping is done, so quotes already inside the value are kept unchanged.
            return "\"" + value + "\"";
        }

        internal static bool IsDoubleQuotedString(string value)
        {
            return value != null && value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"';
        }

        /// <summary>
        /// Replaces forward slashes ( "/" ) by Windows-compatible backslash-characters ( "\" ).
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        internal static string EnsureBackslashes(string str)
        {
            // Every forward slash is replaced, including any in a URL-like or already mixed path;
            // a null string throws.
            return str.Replace('/', '\\');
        }

        public static string EnsureTrailingBackslash(string str)
        {
            // Ordinal comparison, so only a literal backslash counts; a trailing forward slash
            // still gets a backslash appended.
            if (!str.EndsWith(@"\", StringComparison.Ordinal))
                return str + @"\";
            return str;
        }
        #endregion

        #region Helper methods for version handling
        internal static Version ExtractVersion(string versionAsIs)
            => PhpVersion.ParseVersion(versionAsIs);

        /// <summary>
        /// Converts string to version and supports versions without trailing zeroes.
        /// </summary>
        /// <param name="version">Version string.</param>
        /// <returns></returns>
        internal static Version TryStrToVersion(string version)
        {
            Version v;

            if (Version.TryParse(version, out v) == false)
            {
                if (version != null)
                {
                    // Parts past the fourth are ignored, and a part that fails to parse stays 0.
                    String[] vp = version.Split('.');
                    int[] vi = new int[4];

                    for (int i = 0; i < Math.Min(vp.Length, vi.Length); i++)
                    {
                        Int32.TryParse(vp[i].Trim(), out vi[i]); //Accept non-integers as 0
                    }

                    v = new Version(vi[0], vi[1], vi[2], vi[3]);
                }
            }

            // Stays null only when the input was null; any other string yields some version.
            return v;
        }

        /// <summary>
        /// Version.ToString() fails if any of the fields is null.
        /// This function handles these cases and outputs correctly the given number of fields
        /// </summary>
        /// <param name="v">Version</param>
        /// <param name="fields">Number of fields to output. I.e. if fields = 3, outputs major.minor.build.</param>
        /// <returns>Version as string</returns>
        internal static String ToStringSafe(this Version v, int fields)
        {
            // Version reports missing Build or Revision as -1, so Math.Max prints them as 0; 7.4
            // with fields 3 gives "7.4.0".
            StringBuilder sb = new StringBuilder(8);

            // Remove unnecessary fields, if any
            if (fields >= 1)
            {
                sb.Append(v.Major);

                if (fields >= 2)
                {
                    sb.Append('.');
                    sb.Append(Math.Max(v.Minor, 0));

                    if (fields >= 3)
                    {
                        sb.Append('.');
                        sb.Append(Math.Max(v.Build, 0));

                        if (fields >= 4)
                        {
                            sb.Append('.');
                            sb.Append(Math.Max(v.Revision, 0));
                        }
                    }
                }
            }

            return sb.ToString();
        }

        internal static bool IsVersionEqualOrHigher(string version, Version compareTo)
        {
            #region Check Parameters
            if (compareTo == null)
            {
                throw new ArgumentNullException("compareTo");
            }
            #endregion

            var thisVersion = TryStrToVersion(version);

            if (thisVersion == null)
            {
                return false;
            }

            // A null parse result can only come from a null input, which therefore counts as not
            // high enough.
            return thisVersion >= compareTo;
        }
        #endregion

        #region Collection Utils

        // simple version of Enumerable.LastOrDefault for .NET Framework 3.5 backport:
        public static TSource LastOrDefault<TSource>(this IList<TSource> source, Func<TSource, bool> predicate)
        {
            // Walks from the end so the last match is returned; default is returned when nothing
            // matches or the list is empty.
            for (int i = source.Count - 1; i >= 0; i--)
            {
                TSource value;
                if (predicate(value = source[i]))
                {
                    return value;
                }
            }

            return default(TSource);
        }
        #endregion

        public static IEnumerable<string> GetRequiredExtensions(this IProjectFolder project)
        {
            // Extension names are de-duplicated without regard to case, so "curl" and "CURL" count
            // once.
            HashSet<string> required = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var frameworks = project.Frameworks;
            for (int i = 0; i < frameworks.Count; i++)
            {
                var f = frameworks[i];
                var reqs = f.Requirements;
                if (reqs != null && reqs.Length != 0)
                {
                    // Only requirements that list PHP extensions contribute; other requirement
                    // kinds are skipped.
                    foreach (var r in reqs.OfType<IPhpExtensionRequirement>())
                        required.UnionWith(r.Extensions);
                }
            }

            return required;
        }
    }
}
