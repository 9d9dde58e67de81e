/*
 * Small path helpers: cut a path at its last slash, trim trailing slashes from a span, and read a
 * file's size with -1 for any failure.
 */
using System;
using System.IO;

namespace PHP.VisualStudio
{
    internal static class PathUtils
    {
        /// <summary>
        /// Scans back to the last '\' or '/' and cuts there: "a/b/c.php" gives "a/b" and "/x" gives
        /// "". With no separator the input comes back unchanged, and null returns null.
        /// </summary>
        public static string GetDirectoryName(string fname)
        {
            if (fname != null)
            {
                var count = fname.Length - 1;
                while (count >= 0 && fname[count] != Path.DirectorySeparatorChar && fname[count] != Path.AltDirectorySeparatorChar)
                {
                    count--;
                }

                if (count >= 0)
                {
                    fname = fname.Remove(count);
                }
            }

            return fname;
        }

        public static System.ReadOnlySpan<char> TrimTrailingSlash(this System.ReadOnlySpan<char> str)
        {
            if (str.IsEmpty)
            {
                return System.ReadOnlySpan<char>.Empty;
            }

            // Removes every trailing backslash and slash, so "dir\\//" becomes "dir".
            return str.TrimEnd("\\/".AsSpan());
        }

        /// <summary>
        /// Returns -1 for a null or empty path and for any exception, for example a missing file or
        /// a denied access.
        /// </summary>
        public static long GetFileSizeSafe(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return -1;
            }

            try
            {
                return new System.IO.FileInfo(path).Length;
            }
            catch
            {
                return -1;
            }
        }
    }
}
