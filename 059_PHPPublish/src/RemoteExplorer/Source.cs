using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Publish.RemoteExplorer
{
    /// <summary>
    /// Publish Explorer pane, used to manage remote files defined in the site.
    /// </summary>
    [Guid("BE7148D2-10AF-117F-AF5D-FCE1A35FF0C0")]
    internal class RemoteExplorer : ToolWindowPane
    {
        private RemoteExplorerControl Control { get; set; }

        public override object Content
        {
            get { return base.Content; }
            set { base.Content = value; }
        }

        public RemoteExplorer()
            : base(null)
        {
            this.Caption = Resources.RemoteExplorerTitle;
        }

        /// <summary>
        /// Switch to the specified project and profile.
        /// </summary>
        /// <param name="projectObj">Project object or one of supported instances (<see cref="RemoteProfileModel.IsProject"/>).</param>
        /// <param name="profileName">Profile name.</param>
        /// <param name="createProfileIfNoneExists">A <bold>true</bold> value causes UI to show up the Publish Manager dialog for the specified project if no profile with the name exists.</param>
        public void SwitchTo(object projectObj, string profileName, bool createProfileIfNoneExists)
        {
            this.Control.SwitchTo(projectObj, profileName, createProfileIfNoneExists);
        }

        protected override void OnCreate()
        {
            // The control is created here rather than in the constructor, so SwitchTo must not be
            // called before the pane has been created, or Control is still null.
            this.Content = this.Control = new RemoteExplorerControl(Services.ComponentModel.GetService<IProjectManagerService>());

            Renvilia.VisualStudio.Shell.TrackHelpers.TrackFeature(Renvilia.VisualStudio.Features.KnownPhpFeatures.RemoteExplorer);

            base.OnCreate();
        }

        protected override void OnClose()
        {
            base.OnClose();
        }
    }

    /// <summary>
    /// Remote model of all files in a given project's publish profile.
    /// </summary>
    internal class RemoteFilesModel : TreeModel, IDisposable
    {
        /// <summary>
        /// 1 if <see cref="LazyInitialize"/> has already been called.
        /// </summary>
        private int _initialized;

        public RemoteProfileModel Profile { get; }

        public string ProjectDir => Profile.Project.ProjectDir;

        internal System.Windows.Threading.Dispatcher Dispatcher { get; }

        /// <summary>
        /// Event raised when model knows operation progress.
        /// </summary>
        public event EventHandler<ModelStatusEventArgs> OnStatus;

        public override string HeaderString => Resources.RemoteExplorer_RemoteHeader;

        public RemoteFilesModel(System.Windows.Threading.Dispatcher dispatcher, RemoteProfileModel profile)
            : base(profile.ProfileName, "Remote")
        {
            this.Dispatcher = dispatcher;
            this.Profile = profile ?? throw new ArgumentNullException(nameof(profile));

            // Expanding the root triggers the first load; LazyInitialize runs on every IsExpanded
            // change but loads only once.
            this.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(IsExpanded))
                    {
                        this.LazyInitialize();
                    }
                };

            // Covers a model that is already expanded when constructed, since no IsExpanded change
            // would follow.
            this.LazyInitialize();
        }

        /// <summary>
        /// Each call loads the profile again and creates a new publisher, so callers must open it
        /// and close it themselves.
        /// </summary>
        private IPublisher GetPublisher(out PublishProfileManager profileMgr, out PublishProfile profile)
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(RemoteFilesModel));

            profileMgr = PublishService.GetOrCreatePublishProfileManager(Profile.PublishableProject);
            // A profile that was renamed or deleted since the tree was built surfaces here as a
            // PublishException.
            profile = profileMgr.LoadProfile(Profile.ProfileName)
                      ?? throw new PublishException(string.Format(Resources.ProfileNotFound, Profile.ProfileName));

            return profileMgr.CreatePublisher(profile, null);
        }

        /// <summary>
        /// Joins remote paths with the URI separator and trims slashes at both ends, e.g. "a/" and
        /// "b" give "a/b"; an empty parent returns the name unchanged.
        /// </summary>
        static string CombinePaths(string parentUri, string name)
        {
            return string.IsNullOrEmpty(parentUri)
                ? name
                : (parentUri + PathUtils.UriPathSeparatorString + name).Trim('/', '\\');
        }

        /// <summary>
        /// Called when model is first expanded by the user.
        /// </summary>
        private void LazyInitialize()
        {
            // Interlocked.Exchange lets only the first expansion start a load, even when several
            // IsExpanded changes arrive together.
            if (this.IsExpanded && Interlocked.Exchange(ref _initialized, 1) == 0)
            {
                // Runs on the thread pool so listing the remote folder never blocks the UI thread.
                Task.Run(() => GuardedOperations.CallAsync(this, () => RefreshAsync()));
            }
        }

        protected override void OnIsRefreshingChanged()
        {
            // IsRefreshing is set from background threads, so change notification is moved to the
            // UI dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() => base.OnIsRefreshingChanged()));
        }

        /// <summary>
        /// List (or re-list) the files in the given folder and update/merge them into the given observable collection.
        /// Retains any existing non-file items that match old <paramref name="items"/>.
        /// </summary>
        /// <param name="relativeDir">Folder to refresh.</param>
        /// <param name="items">Items/node to update with the collection of files in the given folder.</param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        public async Task RefreshFolder(string relativeDir, ObservableCollection<TreeNodeModel> items, CancellationToken cancellation = default)
        {
            IPublisher publisher = null;
            try
            {
                // Connection errors, including a missing profile, are caught below and reported
                // through OnStatus instead of being thrown.
                publisher = GetPublisher(out var profileMgr, out var profile);

                // here, we need to open a connection again
                await publisher.OpenAsync(cancellation);

                // meat of the thing
                await this.RefreshFolder(publisher, relativeDir, items, cancellation);

                OnStatus?.Invoke(this, ModelStatusEventArgs.Status()); // clear status
            }
            catch (Exception ex)
            {
                // A cancelled refresh produces no error status.
                if (!cancellation.IsCancellationRequested)
                    OnStatus?.Invoke(this, ModelStatusEventArgs.FromException(ex));
            }
            finally
            {
                if (publisher != null)
                {
                    // Closing uses the same token, so an already cancelled token can affect the
                    // close as well.
                    await publisher.CloseAsync(cancellation);
                }
            }
        }

        /// <summary>
        /// List (or re-list) the files in the given folder and publish them into the given observable collection.
        /// </summary>
        /// <param name="publisher"></param>
        /// <param name="relativeDir">Folder to refresh.</param>
        /// <param name="items">Items/node to update with the list of files in the given folder.</param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        private async Task RefreshFolder(IPublisher publisher, string relativeDir, ObservableCollection<TreeNodeModel> items, CancellationToken cancellation = default)
        {
            // A refresh still running after Dispose stops at the next folder level.
            if (IsDisposed)
            {
                return;
            }

            cancellation.ThrowIfCancellationRequested();

            // The remote listing is merged into the existing collection on the dispatcher, which
            // keeps nodes that are already shown.
            await TreeNodeModel.AddOrUpdateItems(
                this.Dispatcher, items,
                (await publisher.ListFilesAsync(relativeDir.Trim(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar), cancellation))
                    .Select<PublishFileInfo, TreeNodeModel>((f) =>
                        (f.IsFolder
                            ? (TreeNodeModel)new RemoteFolderNodeModel(this, CombinePaths(relativeDir, f.Name), f.Name)
                            : new RemoteFileNodeModel(relativeDir, f.Name)) as TreeNodeModel
                    )
            );

            // recursively re-list all the expanded directories
            for (int index = items.Count - 1; index >= 0; --index)
            {
                var node = items[index];
                if (node is RemoteFolderNodeModel remotefolder)
                {
                    if (remotefolder.IsLoaded && remotefolder.IsExpanded)
                    {
                        await this.RefreshFolder(publisher, CombinePaths(relativeDir, remotefolder.Name), remotefolder.Items, cancellation);
                    }
                    else
                    {
                        // We need to clear all items recursively so 'PropertyChange expander register' is reset,
                        // so we can check for nested items through IsLoaded
                        await this.Dispatcher.InvokeAsync(() =>
                        {
                            // Remove all items. We expect that any user can't see the content anyway.
                            remotefolder.Items.Clear();
                            remotefolder.Items.Add(new NullTreeNodeModel());
                        });
                        // Resetting the flag lets LazyInitialize load this folder again.
                        remotefolder.IsLoaded = false;
                    }
                }
            }
        }

        /// <summary>
        /// List (or re-list) the files in the site root and publish them into <see cref="TreeModel.Items"/>.
        /// </summary>
        public override async Task RefreshAsync(CancellationToken cancellation = default)
        {
            // Only one root refresh runs at a time; a second call made during a refresh returns at
            // once without waiting.
            if (IsDisposed || IsRefreshing || cancellation.IsCancellationRequested)
                return;

            // Marks the model as loaded so a later expansion does not start a second refresh.
            _initialized = 1;
            IsRefreshing = true;
            try
            {
                await this.RefreshFolder("", Items, cancellation);
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Reads all files and directories contained in <paramref name="nodes"/> from remote site and
        /// saves them to the given <paramref name="targetDir"/>.
        /// </summary>
        /// <param name="nodes">Nodes to be read.</param>
        /// <param name="targetDir">Target directory to save files to.</param>
        public async Task GetAsync(IEnumerable<IRemoteNodeModel> nodes, string targetDir)
        {
            PublishProfileManager profileMgr;
            PublishProfile profile;

            IPublisher publisher = null;
            CancellationTokenSource cancellationTokenSource = null;
            try
            {
                publisher = this.GetPublisher(out profileMgr, out profile);

                // init
                OnStatus?.Invoke(this, ModelStatusEventArgs.Warning());
                OnStatus?.Invoke(this, ModelStatusEventArgs.Status(Resources.PublishGetTheFilesAround));

                // connect
                await publisher.OpenAsync(default(CancellationToken)).ConfigureAwait(false);

                // get all nodes
                foreach (var node in nodes)
                {
                    var remotefolder = node as RemoteFolderNodeModel;
                    if (remotefolder != null)
                    {
                        // A folder is downloaded as one recursive entry whose target is targetDir.
                        await publisher.GetFilesAsync(string.Empty, new PublishFileInfo[] { new PublishFileInfo(targetDir, remotefolder.RelativePath, true) }, default(CancellationToken));
                        continue;
                    }

                    var remotefile = node as RemoteFileNodeModel;
                    if (remotefile != null)
                    {
                        // GetFile opens and closes its own connection, so each file uses a second
                        // connection while the outer one stays open.
                        await this.GetFile(remotefile, Path.Combine(targetDir, remotefile.Name));
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is reported twice, first as a warning and then as an error status.
                OnStatus?.Invoke(this, ModelStatusEventArgs.Warning(ex.Message));
                OnStatus?.Invoke(this, ModelStatusEventArgs.FromException(ex));
            }
            finally
            {
                cancellationTokenSource?.Dispose();

                OnStatus?.Invoke(this, ModelStatusEventArgs.Status());  // clear status

                if (publisher != null)
                    await publisher.CloseAsync(default(CancellationToken)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Download remote file to the specified destination file.
        /// </summary>
        /// <param name="remotefile">Remote file to be downloaded</param>
        /// <param name="targetPath">Desination path of the newly downloaded file</param>
        /// <param name="cancellation"></param>
        public async Task GetFile(RemoteFileNodeModel remotefile, string targetPath, CancellationToken cancellation = default)
        {
            // Unlike the other operations, errors here, including a failed open, reach the caller.
            var publisher = this.GetPublisher(out _, out _);

            // connect
            await publisher.OpenAsync(cancellation);

            try
            {
                if (!await publisher.GetFilesAsync(remotefile.RelativeDir,
                    new PublishFileInfo[] { new PublishFileInfo(targetPath, remotefile.Name, false) },
                    cancellation))
                {
                    // A false result from GetFilesAsync is turned into an exception, so callers
                    // always learn of a failed download.
                    throw new Exception(Resources.GetFilesFailed);
                }
            }
            finally
            {
                if (publisher != null)
                    await publisher.CloseAsync(cancellation);
            }
        }

        /// <summary>
        /// Deletes remote node and updates the UI.
        /// </summary>
        /// <param name="item">Remote file to be deleted.</param>
        /// <param name="cancellation"></param>
        public async Task DeleteAsync(IRemoteNodeModel item, CancellationToken cancellation = default)
        {
            IPublisher publisher = null;
            PublishProfileManager profileMgr = null;
            PublishProfile profile = null;

            try
            {
                // init
                OnStatus?.Invoke(this, ModelStatusEventArgs.Warning());
                OnStatus?.Invoke(this, ModelStatusEventArgs.Status(Resources.PublishDeleteExistingFiles));

                // connect
                publisher = this.GetPublisher(out profileMgr, out profile);
                await publisher.OpenAsync(cancellation);

                switch (item)
                {
                    case RemoteFolderNodeModel remotefolder:

                        // A folder is deleted by its full relative path with an empty base
                        // directory, and a file by its directory plus name.
                        await publisher.DeleteFilesAsync(string.Empty, new PublishFileInfo[] { new PublishFileInfo(null, remotefolder.RelativePath, true) }, cancellation);
                        break;

                    case RemoteFileNodeModel remotefile:

                        await publisher.DeleteFilesAsync(remotefile.RelativeDir, new PublishFileInfo[] { new PublishFileInfo(null, remotefile.Name, false) }, cancellation);
                        break;
                }

                // update UI
                await this.Dispatcher.InvokeAsync(() =>
                {
                    this.TryRemoveTreeNode(item as TreeNodeModel);
                });
            }
            catch (Exception ex)
            {
                if (!cancellation.IsCancellationRequested)
                    OnStatus?.Invoke(this, ModelStatusEventArgs.Warning(ex.Message));
            }
            finally
            {
                OnStatus?.Invoke(this, ModelStatusEventArgs.Status()); // clear status

                // Closing uses default so the connection is still closed when the operation was
                // cancelled.
                if (publisher != null)
                    await publisher.CloseAsync(default(CancellationToken));
            }
        }

        /// <summary>
        /// Release events.
        /// </summary>
        public void Dispose()
        {
            // Dispose only sets the flag and detaches status listeners; operations already running
            // continue until their next IsDisposed check.
            this.IsDisposed = true;
            this.OnStatus = null;
        }
    }

    /// <summary>
    /// Node representing remote file.
    /// </summary>
    internal class RemoteFileNodeModel : FileNodeModel, IRemoteNodeModel
    {
        public string RelativeDir { get; }

        public bool OpenEnabled => true;

        public double Opacity => 1.0;

        public string DeleteCommandName => string.Format(Resources.CmdPendingChangeDelete, Name);

        public RemoteFileNodeModel(string relativeDir, string name) : base(name)
        {
            this.RelativeDir = relativeDir;
        }
    }

    /// <summary>
    /// Node representing remote subdirectory.
    /// </summary>
    internal class RemoteFolderNodeModel : FolderNodeModel, IRemoteNodeModel
    {
        private int _loaded;

        RemoteFilesModel Model { get; }

        System.Windows.Threading.Dispatcher Dispatcher => this.Model.Dispatcher;

        public string RelativePath { get; }

        public bool OpenEnabled => false;

        public double Opacity => 1.0;

        public string DeleteCommandName => string.Format(Resources.CmdPendingChangeDelete, Name);

        public override bool AllowDrop => true;

        /// <summary>
        /// Stored as an int so LazyInitialize can test and set it atomically with
        /// Interlocked.Exchange.
        /// </summary>
        public bool IsLoaded { get { return _loaded != 0; } internal set { _loaded = value ? 1 : 0; } }

        public RemoteFolderNodeModel(RemoteFilesModel model, string relativePath, string name) : base(name)
        {
            this.Model = model;
            this.RelativePath = relativePath;

            this.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(IsExpanded))
                    {
                        this.LazyInitialize();
                    }
                };
        }

        /// <summary>
        /// Called when model is first expanded by the user.
        /// </summary>
        private void LazyInitialize()
        {
            // Only the first expansion after creation or after a reset starts a load.
            if (this.IsExpanded && Interlocked.Exchange(ref _loaded, 1) == 0)
            {
                Task.Run(() => GuardedOperations.CallAsync(this, () => RefreshAsync()));
            }
        }

        protected override void OnIsRefreshingChanged()
        {
            // update on UI
            this.Dispatcher.BeginInvoke(new Action(() => base.OnIsRefreshingChanged()));
        }

        private async Task RefreshAsync()
        {
            if (IsRefreshing)
                return;

            // Set directly because RefreshAsync can be called without going through
            // LazyInitialize.
            this._loaded = 1;
            this.IsRefreshing = true;
            try
            {
                // Uses the public RefreshFolder overload, which opens a new connection for this
                // folder and reports errors through OnStatus.
                await this.Model.RefreshFolder(this.RelativePath, Items).ConfigureAwait(false);
            }
            finally
            {
                IsRefreshing = false;
            }
        }
    }
}
