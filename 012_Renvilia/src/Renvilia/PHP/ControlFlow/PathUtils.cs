using System;

namespace Renvilia.PHP.ControlFlow
{
    /// <summary>
    /// Helpers for file paths given as character spans.
    /// </summary>
    internal static class PathUtils
    {
        static bool IsSeparator(char c) => c == '/' || c == '\\';

        /// <summary>
        /// Whether <paramref name="path"/> is <paramref name="root"/> or lies below it (either kind of slash);
        /// <paramref name="relative"/> gets the rest of the path, without the leading slash.
        /// </summary>
        public static bool IsSubPath(this ReadOnlySpan<char> root, ReadOnlySpan<char> path, out ReadOnlySpan<char> relative, StringComparison comparison)
        {
            root = root.TrimEnd("/\\".AsSpan());

            if (path.Length >= root.Length && path.Slice(0, root.Length).Equals(root, comparison)
                && (path.Length == root.Length || IsSeparator(path[root.Length]) || root.Length == 0))
            {
                relative = path.Slice(root.Length).TrimStart("/\\".AsSpan());
                return true;
            }

            relative = default;
            return false;
        }

        /// <summary>The path without the extension of its file name.</summary>
        public static ReadOnlySpan<char> TrimExtension(this ReadOnlySpan<char> path)
        {
            for (int i = path.Length - 1; i >= 0 && !IsSeparator(path[i]); i--)
            {
                if (path[i] == '.')
                {
                    return path.Slice(0, i);
                }
            }

            return path;
        }
    }
}
