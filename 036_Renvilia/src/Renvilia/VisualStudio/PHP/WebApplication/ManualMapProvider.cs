/*
 * Supplies the debugger with a fixed directory mapping between local and remote paths. The mapping
 * is built once in the constructor from string pairs, and GetMapping returns the same list
 * whatever remote path it is given. NormalizeMapping makes each local path absolute against the
 * project folder and requires each remote path to be rooted. It turns the remote path into a file
 * URI and trims trailing separators from both paths.
 */
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudioTools;
using PHP.VisualStudio.Debugger;
using System.Collections.Generic;
using System.IO;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    internal class ManualMapProvider : DirectoryMapProvider
    {
        /// <summary>
        /// Null when no mapping was supplied; GetMapping then returns null.
        /// </summary>
        readonly IReadOnlyList<DirectoryMap> _mapping;   // can be null

        internal ManualMapProvider(IProjectFolder project, IEnumerable<string[]> mapping) : base(project)
        {
            _mapping = NormalizeMapping(_projectFolder, mapping);
        }

        static IReadOnlyList<DirectoryMap> NormalizeMapping(string projectFolder, System.Collections.Generic.IEnumerable<string[]> dirMapping)
        {
            // A null input is passed through as null rather than an empty list.
            if (dirMapping == null) return null;
            var ret = new List<DirectoryMap>();
            // Each array supplies the local path at index 0 and the remote path at index 1; one
            // non-rooted remote path throws and aborts the whole mapping.
            foreach (var pair in dirMapping)
            {
                var localPath = pair[0];
                var remotePath = pair[1];

                if (!Path.IsPathRooted(localPath))
                {
                    // convert local relative path to absolute path
                    localPath = CommonUtils.GetAbsoluteFilePath(projectFolder, localPath);
                }
                if (!Path.IsPathRooted(remotePath))
                {
                    // report error
                    throw new System.InvalidOperationException(string.Format("Provided remote path '{0}' is not absolute path!", remotePath));
                }

                // remote path has to specify URI scheme
                if (!remotePath.StartsWith("file://"))
                {
                    remotePath = "file://" + remotePath;
                }

                // -> ensure physical path:  ("file:///d:/path")
                remotePath = new System.Uri(remotePath).AbsoluteUri;

                // Trailing separators are trimmed, so a trailing slash in the input does not make
                // paths differ.
                ret.Add(new DirectoryMap(CommonUtils.TrimEndSeparator(localPath), CommonUtils.TrimEndSeparator(remotePath)));
            }

            return ret;
        }

        public override IReadOnlyList<DirectoryMap> GetMapping(string remotePath)
        {
            // independent on remote path
            return _mapping;
        }
    }
}
