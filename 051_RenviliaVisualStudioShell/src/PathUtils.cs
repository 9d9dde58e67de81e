using System;
using System.IO;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Helpers for Windows file paths.
    /// </summary>
    public static class PathUtils
    {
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
