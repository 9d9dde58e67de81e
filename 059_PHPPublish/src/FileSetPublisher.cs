using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.VisualStudio.Shell;

namespace PHP.Publish
{
    /// <summary>
    /// Turns the items selected in the solution explorer into the tree of files to publish.
    /// </summary>
    internal static class FileSetPublisher
    {
        /// <summary>
        /// The project's last used profile, when it still exists.
        /// </summary>
        public static bool TryGetSelectedProfileName(IPhpPublishableProject project, out string profileName)
        {
            profileName = project.LastUsedProfileName;
            var name = profileName;
            return !string.IsNullOrEmpty(name) &&
                PhpPublishPackage.Instance.PublishService.GetOrCreatePublishProfileManager(project).GetAllProfileNames().Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The selected files and the files under the selected folders (project members only), each
        /// once.
        /// </summary>
        public static IList<PublishItemInfo> ExpandSelection(IEnumerable<VsHierarchyItem> selection)
        {
            var result = new List<PublishItemInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void Add(VsHierarchyItem item)
            {
                if (item.IsFile)
                {
                    if (seen.Add(item.FullPath))
                    {
                        result.Add(new PublishItemInfo
                        {
                            ProjectDiskPath = item.ProjectHome,
                            DiskPath = item.FullPath,
                            RelativeUrl = item.ProjRelativeUrl,
                            IsFolder = false,
                            DontPublish = !item.IsPublishable,
                        });
                    }
                }

                for (var child = item.FirstChild(true); child != null; child = child.NextSibling(true))
                {
                    if (child.IsMemberItem)
                        Add(child);
                }
            }

            foreach (var item in selection)
            {
                Add(item);
            }

            return result;
        }

        /// <summary>
        /// Puts each publishable file into the folder of its relative URL ("src/a.php" into "src").
        /// </summary>
        public static PublishFolder BuildPublishItemsTree(IEnumerable<PublishItemInfo> items)
        {
            var root = new PublishFolder("", "");
            foreach (var item in items.Where(i => !i.IsFolder && !i.DontPublish))
            {
                var parts = item.RelativeUrl.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                var folder = root;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    folder = folder.AddFolderOrReturnExisting(parts[i]);
                }

                folder.AddFile(new PublishFileInfo(item.DiskPath, parts[parts.Length - 1], false));
            }

            return root;
        }
    }
}
