using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes
{
    /// <summary>
    /// MEF component to factory node classes.
    /// Used to factory Project.
    /// </summary>
    [Export(typeof(INodesFactoryService))]
    public sealed class NodesFactoryService : INodesFactoryService
    {
        #region Fields

        /// <summary>Currently loaded folder projects cached to reuse the instance.</summary>
        private readonly Dictionary<string/*!*/, FolderProject> _folderprojects = new Dictionary<string, FolderProject>(StringComparer.InvariantCultureIgnoreCase);

        #endregion

        /// <summary>
        /// Finds the first cached folder project that contains the given file; returns null when
        /// none does.
        /// </summary>
        internal IProjectContainer LookupProjectByContainingFile(string fname)
        {
            lock (_folderprojects)
            {
                return _folderprojects.Values.FirstOrDefault(node => node.Contains(fname));
            }
        }

        #region Dynamically Loaded Nodes

        IProject INodesFactoryService.CreateReferenceFromFolder(string path, string name, IProjectSettingsStorage settings, string projectDir, bool includeSubdirectories, IEnumerable<string> includedFiles)
        {
            ExceptionUtils.ThrowIfNull(path);
            ExceptionUtils.ThrowIfNull(name);

            FolderProject folder;

            // improved key for dictionary: composed from multiple values to obtain unique key
            string key = path; // - root dir path

            //  and then one of the following
            string[] _includedFiles = null;
            if (includedFiles != null)
            {
                _includedFiles = includedFiles.ToArray(); // get files
                key += "#" + _includedFiles.Length.ToString() + "#" + ((_includedFiles.Length != 0)
                    ? _includedFiles
                        .Select(f => f.GetHashCode()) // get hashcodes for each files
                        .Aggregate((a, b) => a ^ b) // and get simple XOR collision
                        .ToString("x")
                    : string.Empty);  // hashcodes used to get rid of the contents which is also used as a dict. key, otherwise: Dictionary<string, short[]> + string concatenations
            }


            lock (_folderprojects)
            {
                // A cache hit returns the existing instance with its settings unchanged; name,
                // settings and includeSubdirectories from this call are ignored.
                if (!_folderprojects.TryGetValue(key, out folder))
                {
                    folder = _includedFiles != null
                        ? new StaticFolderProject(name, path, _includedFiles, settings) : new FolderProject(name, path, settings, includeSubdirectories);

                    folder.SetReferences(new[] { ManualNodes.AllReferencedExtensionsNode });

                    // cache the project
                    _folderprojects[key] = folder;
                }
                else folder.InitContent(); // ensures source units are loaded
            }

            return folder;
        }

        #endregion
    }
}
