/*
 * Helpers over project tree nodes: a folder test by flag, and a walk up the parents to the nearest
 * folder or root.
 */
using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem
{
    internal static class ProjectTreeExtensions
    {
        public static bool IsFolder(this IProjectTree treeItem)
        {
            return treeItem.Flags.Contains(ProjectTreeFlags.Common.Folder);
        }

        public static IProjectTree GetFolderParent(this IProjectTree treeItem)
        {
            var cur = treeItem.Parent;

            // The walk starts at the parent, so a folder item never returns itself; it returns
            // null if it runs out of parents.
            while ((cur != null) && !cur.IsRoot() && !cur.IsFolder())
            {
                cur = cur.Parent;
            }

            return cur;
        }
    }
}
