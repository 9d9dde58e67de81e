using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Navigation
{
    /// <summary>
    /// Object browser lists that follow the projects of the solution and their files.
    /// </summary>
    internal interface IProjectEvents
    {
        void OnProjectAdded(ProjectHierarchy project);

        void OnProjectRemoved(ProjectHierarchy project);

        void OnFileAdded(ProjectHierarchy project, IFileInfo ast);

        void OnFileRemoved(ProjectHierarchy project, string fname);
    }

    /// <summary>
    /// A navigation info that gives the Find Symbol Results window its own list of results.
    /// </summary>
    internal interface ICustomSearchListProvider
    {
        /// <summary>The list shown as the search result.</summary>
        Microsoft.VisualStudio.Shell.Interop.IVsSimpleObjectList2 GetSearchList();
    }
}
