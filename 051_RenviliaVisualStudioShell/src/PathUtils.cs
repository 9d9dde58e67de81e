using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Helpers for Windows file paths.
    /// </summary>
    public static class PathUtils
    {
        /// <summary>
        /// The separator of the segments of a URL path.
        /// </summary>
        public const string UriPathSeparatorString = "/";

        /// <summary>
        /// Gives a URL path with forward slashes only, no repeated slash and none at either end
        /// (<c>\a//b/</c> gives <c>a/b</c>).
        /// </summary>
        public static string NormalizeUriSlashes(string path)
        {
            return string.Join(UriPathSeparatorString, (path ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Deletes the file if it is there; false when it could not be deleted.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Appends a backslash unless the path already ends with a directory separator; <c>null</c> and empty paths are returned as they are.
        /// </summary>
        public static string EnsureTrailingBackSlash(string path)
        {
            if (string.IsNullOrEmpty(path) || path[path.Length - 1] == '\\' || path[path.Length - 1] == '/')
            {
                return path;
            }

            return path + "\\";
        }

        /// <summary>
        /// Appends a forward slash unless the path already ends with one, as URL paths need
        /// (<c>public/www</c> gives <c>public/www/</c>); <c>null</c> and empty paths are returned as they are.
        /// </summary>
        public static string EnsureTrailingSlash(string path)
        {
            if (string.IsNullOrEmpty(path) || path[path.Length - 1] == '/')
            {
                return path;
            }

            return path + "/";
        }

        /// <summary>
        /// Merges two sets of environment variables, names compared without case so that <c>Path</c>
        /// and <c>PATH</c> give one entry. A variable of <paramref name="subEnvironment"/> replaces the
        /// base one, except the ones named in <paramref name="keysToAppend"/>, whose value is appended
        /// to the base value after a <c>;</c>.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> MergeEnvironments(
            IEnumerable<KeyValuePair<string, string>> baseEnvironment,
            IEnumerable<KeyValuePair<string, string>> subEnvironment,
            IEnumerable<string> keysToAppend)
        {
            var append = new HashSet<string>(keysToAppend ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in baseEnvironment)
            {
                result[item.Key] = item.Value;
            }

            foreach (var item in subEnvironment)
            {
                if (append.Contains(item.Key) && result.TryGetValue(item.Key, out var baseValue) && !string.IsNullOrEmpty(baseValue))
                {
                    result[item.Key] = baseValue.TrimEnd(';') + ";" + item.Value;
                }
                else
                {
                    result[item.Key] = item.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Drops the directory separators at the end of the path, except the one of a root (<c>C:\</c>, <c>\</c>).
        /// </summary>
        public static string EnsureNoTrailingSlash(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            var trimmed = path.TrimEnd('\\', '/');
            if (trimmed.Length == 0 || trimmed[trimmed.Length - 1] == ':')
            {
                return trimmed + path[trimmed.Length];
            }

            return trimmed;
        }

        /// <summary>
        /// Gets <paramref name="fullPath"/> relative to the folder <paramref name="basePath"/>, with backslashes;
        /// a path on another root is returned whole.
        /// </summary>
        public static string MakeRelativePath(string fullPath, string basePath)
        {
            var baseUri = new Uri(EnsureTrailingBackSlash(Path.GetFullPath(basePath)));
            var fullUri = new Uri(Path.GetFullPath(fullPath));

            if (!string.Equals(baseUri.Scheme, fullUri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return fullPath;
            }

            var relative = Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString());
            if (Path.IsPathRooted(relative))
            {
                return fullPath;
            }

            return relative.Replace('/', '\\');
        }
    }
}
