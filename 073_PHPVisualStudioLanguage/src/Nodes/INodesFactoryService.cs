using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes
{
    /// <summary>
    /// MEF service that creates the projects of referenced folders (include paths).
    /// </summary>
    public interface INodesFactoryService
    {
        /// <summary>
        /// Gets the project of the folder <paramref name="path"/>; with <paramref name="includedFiles"/> only those files
        /// belong to it, otherwise the files of the folder (and of its subfolders when <paramref name="includeSubdirectories"/>).
        /// </summary>
        IProject CreateReferenceFromFolder(string path, string name, IProjectSettingsStorage settings, string projectDir, bool includeSubdirectories, IEnumerable<string> includedFiles);
    }
}
