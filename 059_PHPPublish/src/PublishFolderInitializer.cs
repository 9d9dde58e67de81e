using System;
using System.Linq;
using Renvilia.VisualStudio.Shell;
using System.IO;
using Microsoft.VisualStudioTools;

namespace PHP.Publish
{
    static class PublishFolderInitializer
    {
        /// <summary>
        /// Initializes relative hierarchy folder from Solution Explorer for the project.
        /// </summary>
        /// <param name="project">Project to scan root folder.</param>
        /// <param name="explicitDirectories">Diretories from file-system that will be also included, but are not in project hierarchy.</param>
        public static PublishFolder LoadFolderHierarchy(IPhpPublishableProject project, string[] explicitDirectories)
        {
            VsHierarchyItem projectItem = new VsHierarchyItem(project.VsHier);
            string rootPath = CommonUtils.EnsureEndSeparator(projectItem.ProjectHome);
            // The root folder has an empty name and path; every relative folder is created beneath
            // it.
            PublishFolder root = new PublishFolder("", "");

            // The end separator is trimmed again so that child paths built as folderPath + "\" +
            // name never contain a doubled separator.
            FillNodeFromFolderHierarchy(root, projectItem, rootPath.Substring(0, rootPath.Length - 1));
            // Explicit directories are merged after the project walk, so folders already created
            // from the hierarchy are reused rather than duplicated.
            FillExplicitDirectories(root, rootPath.Substring(0, rootPath.Length - 1), explicitDirectories);
            
            return root;
        }

        public static void FillExplicitDirectories(PublishFolder root, string rootPath, string[] paths)
        {
            foreach (string path in paths)
            {
                string dir;
                // A trailing backslash is dropped before the existence check and the relative
                // split, otherwise the split would yield an empty last folder name. An empty path
                // string would throw here.
                if (path[path.Length - 1] == '\\')
                {
                    dir = path.Substring(0, path.Length - 1);
                }
                else
                {
                    dir = path;
                }
                // Paths that do not exist on disk are skipped without error.
                if (Directory.Exists(dir))
                {
                    PublishFolder target = IncludeAllParentDirsUpToRoot(root, rootPath, dir);

                    FillAllFilesFromFileSystem(target, dir);
                }
            }
        }

        /// <summary>
        /// This function will ensure that all folders are included from pysical hierarchy.
        /// </summary>
        /// <param name="root">Root relative folder.</param>
        /// <param name="rootPath">Path to root folder.</param>
        /// <param name="dir">Path to directory that should be parsed and included.</param>
        /// <returns>Relative publish folder representing position of directory <paramref name="dir"/>.</returns>
        private static PublishFolder IncludeAllParentDirsUpToRoot(PublishFolder root, string rootPath, string dir)
        {
            string relative = PathUtils.MakeRelativePath(dir, rootPath);
            PublishFolder current = root;

            // Each segment of the relative path becomes one nested folder; existing folders are
            // returned instead of being added twice.
            string[] folderNames = relative.Split(new char[] { '\\' });

            foreach (string dirName in folderNames)
            {
                current = current.AddFolderOrReturnExisting(dirName);
            }

            return current;
        }

        /// <summary>
        /// Retrieves all files and adds them to folder <paramref name="target"/>.
        /// </summary>
        /// <param name="target">Folder where list of retrieved files will be added.</param>
        /// <param name="folderPath">Physical folder path to be scanned.</param>
        private static void FillAllFilesFromFileSystem(PublishFolder target, string folderPath)
        {
            string[] files = Directory.GetFiles(folderPath);
            string[] subdirs;
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                PublishFileInfo info = new PublishFileInfo(file, name, false);
                target.AddFile(info);
            }
            subdirs = Directory.GetDirectories(folderPath);
            foreach (string subdir in subdirs)
            {
                string name = Path.GetFileName(subdir);
                // Recursion covers the whole subtree on disk, with no filter for project
                // membership or publishability.
                FillAllFilesFromFileSystem(target.AddFolder(name), subdir);
            }
        }

        /// <summary>
        /// Based on solution explorer hierarchy fill up folder object.
        /// </summary>
        /// <param name="target">Relative folder that will contain current folder data.</param>
        /// <param name="folder">Current from solution explorer.</param>
        /// <param name="folderPath">Path to current folder in the physical storage.</param>
        private static void FillNodeFromFolderHierarchy(PublishFolder target, VsHierarchyItem folder, string folderPath)
        {
            for (VsHierarchyItem child = folder.FirstChild(true); child != null; child = child.NextSibling(true))
            {
                // Only items that are members of the project are published; items merely shown in
                // the tree are ignored.
                if (child.IsMemberItem)
                {
                    string path = folderPath + "\\" + child.Name;
                    if (child.IsFile)
                    {
                        if (child.IsPublishable)
                        {
                            // A publishable file with children (nested items such as dependent
                            // files) has those children added to the same folder, using the parent
                            // folder's path, before the file itself.
                            if (child.FirstChild(true) != null)
                            {
                                FillNodeFromFolderHierarchy(target, child, folderPath);
                            }
                            PublishFileInfo info = new PublishFileInfo(path, child.Name, false);
                            target.AddFile(info);
                        }
                    }
                    else if (child.IsFolder)
                    {
                        FillNodeFromFolderHierarchy(target.AddFolder(child.Name), child, path);
                    }
                }
            }
        }
    }
}
