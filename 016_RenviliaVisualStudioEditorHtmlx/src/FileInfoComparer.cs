/*
 * Treats two file infos as the same file when their names match ignoring case and they belong to
 * the same project.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    /// <summary>
    /// Comparer of file names.
    /// </summary>
    public sealed class FileInfoComparer : IEqualityComparer<IFileInfo>
    {
        #region IEqualityComparer

        /// <summary>
        /// Neither argument nor its FileName may be null, or a NullReferenceException is thrown.
        /// </summary>
        public bool Equals(IFileInfo x, IFileInfo y)
        {
            return
                x.FileName.Equals(y.FileName, StringComparison.OrdinalIgnoreCase) &&
                x.Project == y.Project;
        }

        public int GetHashCode(IFileInfo obj)
        {
            // Names that differ only in letter case hash alike here, matching the case-insensitive
            // name test in Equals.
            return
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FileName) &
                obj.Project.GetHashCode();
        }

        #endregion
    }
}
