// Stand-in: only the members that the project calls.
using System;
using System.IO;

namespace Microsoft.VisualStudioTools
{
    public static class CommonUtils
    {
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
    }
}
