using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.Publish
{
    /// <summary>
    /// Publishing operations; the project argument comes from GetOrCreatePublishableProject.
    /// </summary>
    [Guid("E0ED73B0-DAD4-4E96-A7FE-51E1B44BD2C4")]
    public interface IPublishService
    {
        /// <summary>
        /// Gets list of publish profiles.
        /// Created in "Build Scripts" folder in the project.
        /// </summary>
        IEnumerable<string> GetPublishProfileNames(IPhpPublishableProject project);

        /// <summary>
        /// Returns an existing wrapper when there is one, otherwise creates it, so repeated calls
        /// are expected to yield the same project.
        /// </summary>
        IPhpPublishableProject GetOrCreatePublishableProject(Renvilia.PHP.Nodes.Project.IProject project);

        /// <summary>
        /// Shows the Publish dialog with options to perform the publishing.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="createNewProfile">Whether to show UI for creating a new profile.</param>
        /// <param name="selectedProfile">Name of selected profile.</param>
        string ShowPublishDialog(IPhpPublishableProject project, bool createNewProfile = false, bool publishOnFinish = true, string selectedProfile = null);

        /// <summary>
        /// Shows UI for browsing a remote location.
        /// </summary>
        /// <param name="projectObj"></param>
        /// <param name="createProfileIfNoneExists">If all publish profiles are deleted this flag will cause a profile creation dialog to be shown asking the user to create one.</param>
        bool ShowRemoteExplorer(object projectObj = null, string selectedProfile = null, bool createProfileIfNoneExists = false);

        /// <summary>
        /// Downloads given <paramref name="subPath"/> in remote location specified by <paramref name="profile"/> to local directory at project directory.
        /// </summary>
        /// <returns>Whether operation has succeeded.</returns>
        Task<bool> DownloadFolderAsync(IPhpPublishableProject project, string subPath, string profile, CancellationToken cancellationToken = default, IPublishStatusCallback callback = null);
    }

    /// <summary>
    /// Progress callbacks raised while a folder is downloaded.
    /// </summary>
    public interface IPublishStatusCallback
    {
        /// <summary>
        /// Called after each file is written locally, with both the remote and local paths.
        /// </summary>
        void OnFileDownloaded(IPublishService service, string remotePath, string localPath);
        /// <summary>
        /// Called before the contents of each folder are processed; the path is relative.
        /// </summary>
        void OnFolderBegin(IPublishService service, string relativePath);
    }
}
