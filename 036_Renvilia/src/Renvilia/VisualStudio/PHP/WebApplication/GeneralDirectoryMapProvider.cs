/*
 * Finds where a remote path's folder structure begins inside the local project by walking its
 * segments and checking which exist as directories, and finally as a file, under the project
 * folder. CreateMapping splits the path, lets the recursive TryMapRootFolder record in
 * _remoteProjectPart the last segment it had to skip, and turns that index back into the remote
 * prefix paired with the local project folder. GetMapping wraps the result in a one-element list,
 * or logs a message and returns null.
 */
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Debugger;
using System;
using System.Collections.Generic;
using System.IO;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Provides a mapping of remote paths to local paths by matching the segments of the remote path
    /// against the files and directories of the project.
    /// </summary>
    internal class GeneralDirectoryMapProvider : DirectoryMapProvider
    {
        /// <summary>
        /// Index of the last remote segment treated as lying outside the project; shared by
        /// CreateMapping and the recursion, and -1 when the path has no leading separator and
        /// nothing is skipped.
        /// </summary>
        private int _remoteProjectPart;

        internal GeneralDirectoryMapProvider(IProjectFolder project) : base(project)
        {
        }

        private bool TryMapRootFolder(string actual, int part, string[] remote)
        {
            var remoteCurrent = actual + "/" + remote[part];
            if (part == remote.Length - 1)
            {
                if (File.Exists(remoteCurrent) && FileExistsInProject(remoteCurrent))
                {
                    return true;
                }
                return false;
            }
            // A segment is kept only if it exists locally and the rest of the path also matches
            // below it; otherwise it is recorded as skipped and matching continues with the next
            // segment at the same local level.
            if (Directory.Exists(remoteCurrent) && DirectoryExistsInProject(remoteCurrent) &&
                TryMapRootFolder(remoteCurrent, part + 1, remote))
            {
                return true;
            }
            _remoteProjectPart = part;
            return TryMapRootFolder(actual, part + 1, remote);
        }

        private bool FileExistsInProject(string path)
        {
            string normalizeTheLocalPath = Path.Combine(_project.ProjectDir, Microsoft.VisualStudioTools.CommonUtils.NormalizePath(path));
            // Path.Combine returns an absolute path unchanged, so this checks that the candidate
            // lies under ProjectDir plus a separator and exists.
            return normalizeTheLocalPath.StartsWith(_project.ProjectDir + Path.DirectorySeparatorChar)
                && File.Exists(normalizeTheLocalPath);
        }

        private bool DirectoryExistsInProject(string path)
        {
            string normalizeTheLocalPath = Path.Combine(_project.ProjectDir, Microsoft.VisualStudioTools.CommonUtils.NormalizeDirectoryPath(path));
            return normalizeTheLocalPath.StartsWith(_project.ProjectDir)
                && Directory.Exists(normalizeTheLocalPath);
        }

        public override IReadOnlyList<DirectoryMap> GetMapping(string remotePath)
        {
            var mapping = CreateMapping(remotePath);
            if (mapping != null) return new[] { mapping.Value };
            string currentFile = remotePath;
            try
            {
                // GetFileName can throw on invalid path characters; the full remote path is then
                // used in the message.
                currentFile = Path.GetFileName(remotePath);
            }
            catch { }
            global::PHP.Project.Utils.OutputDebugMessage("Couldn't map \"" + remotePath +
                                               "\" to local project. Please check if the \"" + currentFile +
                                               "\" exists and it's included in your project.");
            return null;
        }

        internal DirectoryMap? CreateMapping(string remotePath)
        {
            string projectFolder = NormalizeSlashes(_projectFolder);
            var normalizedRemotePath = NormalizeSlashes(remotePath);
            var remotePathParts = normalizedRemotePath.Split('/');
            // Number of leading empty segments, e.g. 1 for a path starting with /, so matching
            // starts at the first real name.
            int nullOrEmptyCount = GetIndexOfFirstNotNullOrEmpty(remotePathParts);
            _remoteProjectPart = nullOrEmptyCount - 1;

            if (TryMapRootFolder(projectFolder, nullOrEmptyCount, remotePathParts))
            {
                // Example: with C:/proj holding index.php, /var/www/app/index.php skips var, www
                // and app, leaving _remoteProjectPart at 3; GetPartialPath then yields
                // /var/www/app, paired with the local folder.
                var partialPath = _remoteProjectPart < 0 ? string.Empty : GetPartialPath(normalizedRemotePath, _remoteProjectPart);
                return new DirectoryMap(_projectFolder, partialPath);
            }
            return null;
        }

        private static int GetIndexOfFirstNotNullOrEmpty(string[] remotePathParts)
        {
            int index = 0;
            foreach (var t in remotePathParts)
            {
                if (string.IsNullOrEmpty(t))
                {
                    index++;
                }
                else
                {
                    break;
                }
            }
            return index;
        }

        private static string GetPartialPath(string path, int part)
        {
            int seps = 0;
            int i = 0;
            // Stops just past separator number part+1 and cuts before it, so part 3 of
            // /var/www/app/index.php gives /var/www/app.
            while (seps <= part)
            {
                if (path[i] == '/')
                {
                    seps++;
                }
                i++;
            }
            return path.Substring(0, i - 1);
        }
    }
}
