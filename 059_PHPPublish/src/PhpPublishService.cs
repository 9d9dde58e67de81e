using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Core;
using PHP.Publish.GUI;
using PHP.Publish.PublishEvent;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;

namespace PHP.Publish
{
    /// <summary>
    /// The publish service of the package: publishable projects and their profile managers (one
    /// each per project), the publish dialog, the remote explorer, downloads, and the events raised
    /// around each publish.
    /// </summary>
    internal sealed class PhpPublishService : IPublishService
    {
        private readonly ConditionalWeakTable<IProject, IPhpPublishableProject> _projects = new ConditionalWeakTable<IProject, IPhpPublishableProject>();
        private readonly ConditionalWeakTable<IPhpPublishableProject, PublishProfileManager> _profileManagers = new ConditionalWeakTable<IPhpPublishableProject, PublishProfileManager>();

        /// <summary>
        /// Raised before a project is published with a profile.
        /// </summary>
        public event EventHandler<PublishEventArgs> OnBeforePublish;

        /// <summary>
        /// Raised after a project was published with a profile.
        /// </summary>
        public event EventHandler<PublishEventArgs> OnAfterPublish;

        internal void RaiseBeforePublish(IPhpPublishableProject project, string profileName) => OnBeforePublish?.Invoke(this, new PublishEventArgs(project, profileName));

        internal void RaiseAfterPublish(IPhpPublishableProject project, string profileName) => OnAfterPublish?.Invoke(this, new PublishEventArgs(project, profileName));

        public IEnumerable<string> GetPublishProfileNames(IPhpPublishableProject project) => GetOrCreatePublishProfileManager(project).GetAllProfileNames();

        public IPhpPublishableProject GetOrCreatePublishableProject(IProject project)
            => project != null ? _projects.GetValue(project, p => new PublishableProject(p)) : null;

        /// <summary>
        /// The publishable project of a hierarchy, or null when it is no project of the code model.
        /// </summary>
        public IPhpPublishableProject GetPublishableProject(IVsHierarchy hierarchy)
            => GetOrCreatePublishableProject(Services.ComponentModel.GetService<IProjectManagerService>().TryGetProjectFromObject(hierarchy));

        internal PublishProfileManager GetOrCreatePublishProfileManager(IPhpPublishableProject project)
            => _profileManagers.GetValue(project ?? throw new ArgumentNullException(nameof(project)), p => new PublishProfileManager(p));

        /// <summary>
        /// Shows the dialog (when publishing is allowed); when it is confirmed with a profile and
        /// <paramref name="publishOnFinish"/> is set, the project is published with it in the
        /// background. Gives the current profile's name, or null.
        /// </summary>
        public string ShowPublishDialog(IPhpPublishableProject project, bool createNewProfile = false, bool publishOnFinish = true, string selectedProfile = null)
        {
            if (!Utils.EnsurePublishAllowed())
            {
                return null;
            }

            var viewModel = new PublishDialogViewModel(GetOrCreatePublishProfileManager(project));
            var dialog = new PublishDialog(viewModel, createNewProfile, selectedProfile);
            var confirmed = dialog.ShowModal() == true;

            var profile = viewModel.GetCurrentProfile();
            if (profile == null)
            {
                return null;
            }

            project.LastUsedProfileName = profile.Name;

            if (confirmed && publishOnFinish)
            {
                var logger = new PublishLogger(GetOutputPane());
                Task.Run(() => GuardedOperations.CallAsync(this, () => new Publisher(project, profile.Name, logger).PublishAsync(null, CancellationToken.None)));
            }

            return profile.Name;
        }

        private static IVsOutputWindowPane GetOutputPane()
        {
            var outputWindow = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;
            return outputWindow != null && ErrorHandler.Succeeded(outputWindow.GetPane(VSConstants.GUID_OutWindowDebugPane, out var pane)) ? pane : null;
        }

        /// <summary>
        /// Shows the remote explorer window, switched to the given project and profile when a
        /// project is given.
        /// </summary>
        public bool ShowRemoteExplorer(object projectObj = null, string selectedProfile = null, bool createProfileIfNoneExists = false)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();

            var window = (RemoteExplorer.RemoteExplorer)PhpPublishPackage.Instance.FindToolWindow(typeof(RemoteExplorer.RemoteExplorer), 0, true);
            ErrorHandler.ThrowOnFailure(((IVsWindowFrame)window.Frame).Show());

            if (projectObj != null)
            {
                window.SwitchTo(projectObj, selectedProfile, createProfileIfNoneExists);
            }

            return true;
        }

        /// <summary>
        /// Downloads the remote folder (relative to the profile's root) into the same folder of the
        /// project home, reporting each folder and file to <paramref name="callback"/>. False when
        /// the profile does not exist.
        /// </summary>
        public async Task<bool> DownloadFolderAsync(IPhpPublishableProject project, string subPath, string profile, CancellationToken cancellationToken = default, IPublishStatusCallback callback = null)
        {
            var profileManager = GetOrCreatePublishProfileManager(project);
            var publishProfile = profileManager.LoadProfile(profile);
            if (publishProfile == null)
            {
                return false;
            }

            var publisher = profileManager.CreatePublisher(publishProfile, null);
            await publisher.OpenAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await DownloadFolderAsync(publisher, project.ProjectHome, subPath ?? string.Empty, cancellationToken, callback).ConfigureAwait(false);
            }
            finally
            {
                await publisher.CloseAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        internal async Task<bool> DownloadFolderAsync(IPublisher publisher, string localRoot, string relativeDir, CancellationToken cancellationToken, IPublishStatusCallback callback)
        {
            callback?.OnFolderBegin(this, relativeDir);

            var localDir = Path.Combine(localRoot, relativeDir.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(localDir);

            foreach (var item in await publisher.ListFilesAsync(relativeDir, cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relativePath = relativeDir.Length == 0 ? item.Name : relativeDir.TrimEnd('/') + "/" + item.Name;
                if (item.IsFolder)
                {
                    if (!await DownloadFolderAsync(publisher, localRoot, relativePath, cancellationToken, callback).ConfigureAwait(false))
                    {
                        return false;
                    }
                }
                else
                {
                    var localPath = Path.Combine(localDir, item.Name);
                    if (!await publisher.GetFilesAsync(relativeDir, new[] { new PublishFileInfo(localPath, item.Name, false) }, cancellationToken).ConfigureAwait(false))
                    {
                        return false;
                    }
                    callback?.OnFileDownloaded(this, relativePath, localPath);
                }
            }

            return true;
        }
    }
}
