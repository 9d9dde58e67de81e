// Stand-in: only the members that the project calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.VisualStudioTools
{
    public static class CommonUtils
    {
        /// <summary>
        /// The path with one directory separator at its end.
        /// </summary>
        public static string EnsureEndSeparator(string path)
            => path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? path
                : path + Path.DirectorySeparatorChar;

        /// <summary>
        /// True when both paths name the same directory: full paths compared without case, trailing
        /// separators ignored.
        /// </summary>
        public static bool IsSameDirectory(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
                return string.IsNullOrEmpty(path1) && string.IsNullOrEmpty(path2);

            return string.Equals(
                Path.GetFullPath(path1).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(path2).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops the directory separators at the end of the path, except the one of a root
        /// (<c>C:\</c>).
        /// </summary>
        public static string TrimEndSeparator(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.Length == 0 || trimmed[trimmed.Length - 1] == Path.VolumeSeparatorChar)
                return path.Substring(0, Math.Min(path.Length, trimmed.Length + 1));

            return trimmed;
        }

        /// <summary>
        /// The folder that contains the file or folder <paramref name="path"/>.
        /// </summary>
        public static string GetParent(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            return Path.GetDirectoryName(TrimEndSeparator(path)) ?? string.Empty;
        }

        /// <summary>
        /// True when <paramref name="path"/> is <paramref name="root"/> or lies under it; full paths
        /// compared without case.
        /// </summary>
        public static bool IsSubpathOf(string root, string path)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path))
                return false;

            var fullRoot = TrimEndSeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
            var fullPath = TrimEndSeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The path with backslashes, without "." segments and with ".." segments folded where a
        /// segment precedes them; a relative path stays relative. No trailing separator is added.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var rooted = path.Length > 0 && Array.IndexOf(separators, path[0]) >= 0;
            var parts = new List<string>();
            foreach (var part in path.Split(separators))
            {
                if (part.Length == 0 || part == ".")
                    continue;
                if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != ".." && !parts[parts.Count - 1].EndsWith(":"))
                {
                    parts.RemoveAt(parts.Count - 1);
                    continue;
                }
                parts.Add(part);
            }

            var result = string.Join("\\", parts);
            if (rooted)
                result = "\\" + result;
            else if (parts.Count == 1 && parts[0].EndsWith(":"))
                result += "\\";
            return result;
        }

        /// <summary>
        /// <see cref="NormalizePath"/> with a trailing backslash, for folders.
        /// </summary>
        public static string NormalizeDirectoryPath(string path)
        {
            var result = NormalizePath(path);
            if (string.IsNullOrEmpty(result) || result.EndsWith("\\"))
                return result;
            return result + "\\";
        }

        /// <summary>
        /// The full path of <paramref name="relativePath"/> taken from the folder <paramref name="root"/>.
        /// </summary>
        public static string GetAbsoluteFilePath(string root, string relativePath)
        {
            return Path.GetFullPath(Path.Combine(root, relativePath));
        }

        /// <summary>
        /// A URI of the path; a folder path gets a trailing separator so that relative URIs resolve
        /// under it. An invalid path throws <see cref="ArgumentException"/> naming
        /// <paramref name="throwParameterName"/>.
        /// </summary>
        public static Uri MakeUri(string path, bool isDirectory, UriKind kind, string throwParameterName = "path")
        {
            try
            {
                if (isDirectory && !string.IsNullOrEmpty(path) && !path.EndsWith("/") && !path.EndsWith("\\"))
                {
                    path += path.Contains("/") ? "/" : "\\";
                }
                return new Uri(path, kind);
            }
            catch (UriFormatException ex)
            {
                throw new ArgumentException("Path was invalid", throwParameterName, ex);
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException("Path was invalid", throwParameterName, ex);
            }
        }

        /// <summary>The URI of the path (relative or absolute).</summary>
        public static Uri MakeUri(string path, bool isDirectory)
        {
            return MakeUri(path, isDirectory, UriKind.RelativeOrAbsolute);
        }

        /// <summary>
        /// The path of <paramref name="file"/> relative to the folder <paramref name="fromDirectory"/>,
        /// with "..\" where the file is outside it; the full path when the two are on different roots.
        /// </summary>
        public static string GetRelativeFilePath(string fromDirectory, string file)
        {
            var fromUri = new Uri(EnsureEndSeparator(Path.GetFullPath(fromDirectory)));
            var toUri = new Uri(Path.GetFullPath(file));
            if (fromUri.Scheme != toUri.Scheme || !string.Equals(Path.GetPathRoot(fromUri.LocalPath), Path.GetPathRoot(toUri.LocalPath), StringComparison.OrdinalIgnoreCase))
            {
                return toUri.LocalPath;
            }
            var relative = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>Whether the text is a path that the file system accepts (no invalid characters, not empty).</summary>
        public static bool IsValidPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                return false;
            }
            try
            {
                Path.GetFullPath(path);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (PathTooLongException)
            {
                return false;
            }
        }
    }
}
