using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Renvilia.VisualStudio.Shell;

namespace PHP.Publish.RemoteExplorer
{
    /// <summary>
    /// Node of the pending changes tree, or of the tree of the changes excluded from it.
    /// </summary>
    internal interface IPendingNodeModel
    {
        string Name { get; }

        /// <summary>
        /// The path of the node below the site root, with '/' separators.
        /// </summary>
        string GetRelativeUri(PendingChangesModel model);
    }

    /// <summary>
    /// A project file that is not on the remote site, differs from its remote copy, or is only
    /// on the remote site (<see cref="IsDeleted"/>).
    /// </summary>
    internal class PendingFileChangeModel : FileNodeModel, IPendingNodeModel
    {
        private bool _isDeleted;

        public string RelativeUri { get; }

        /// <summary>
        /// The local file; it does not exist when the file was deleted locally.
        /// </summary>
        public string FullFilePath { get; }

        public bool IsDeleted
        {
            get => _isDeleted;
            private set
            {
                if (SetProperty(ref _isDeleted, value))
                    OnPropertyChanged(nameof(Image));
            }
        }

        public PendingFileChangeModel(string name, string relativeUri, string fullFilePath) : base(name)
        {
            this.RelativeUri = PathUtils.NormalizeUriSlashes(relativeUri);
            this.FullFilePath = fullFilePath;
            Refresh();
        }

        public string GetRelativeUri(PendingChangesModel model) => RelativeUri;

        /// <summary>
        /// Checks again whether the local file is there.
        /// </summary>
        public void Refresh() => IsDeleted = !File.Exists(FullFilePath);

        /// <summary>
        /// The remote copy of the file.
        /// </summary>
        public RemoteFileNodeModel AsRemoteFileNode(PendingChangesModel model)
        {
            var uri = GetRelativeUri(model);
            int slash = uri.LastIndexOf('/');
            return new RemoteFileNodeModel(slash < 0 ? string.Empty : uri.Substring(0, slash), Name);
        }
    }

    /// <summary>
    /// A file outside the project to be uploaded to <see cref="PendingFileChangeModel.RelativeUri"/>
    /// (a file dropped on a remote folder, or an edited copy of a remote file).
    /// </summary>
    internal class PendingTempFileChangeModel : PendingFileChangeModel
    {
        public PendingTempFileChangeModel(string name, string relativeUri, string fullFilePath) : base(name, relativeUri, fullFilePath) { }
    }

    /// <summary>
    /// A folder holding pending changes.
    /// </summary>
    internal class PendingFolderNodeModel : FolderNodeModel, IPendingNodeModel
    {
        public string RelativeUri { get; }

        public PendingFolderNodeModel(string name, string relativeUri) : base(name)
        {
            this.RelativeUri = relativeUri;
            this.Items.Clear(); // the content is known, no placeholder
        }

        public string GetRelativeUri(PendingChangesModel model) => RelativeUri;

        /// <summary>
        /// The local folder.
        /// </summary>
        public string GetFullPath(PendingChangesModel model) => Path.Combine(model.LocalDir, RelativeUri.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// The pending changes the user excluded from uploading; they stay out of the pending changes
    /// until they are included again.
    /// </summary>
    internal class ExcludedTreeModel : TreeModel
    {
        internal Dispatcher Dispatcher { get; }

        public ExcludedTreeModel(Dispatcher dispatcher) : base("Excluded", "Excluded")
        {
            this.Dispatcher = dispatcher;
        }

        /// <summary>
        /// The excluded changes are kept as they were excluded.
        /// </summary>
        public override Task RefreshAsync(CancellationToken cancellation = default) => Task.CompletedTask;
    }

    /// <summary>
    /// The differences between the project's publishable files and the remote site of a profile.
    /// </summary>
    internal class PendingChangesModel : TreeModel, IDisposable
    {
        /// <summary>
        /// 1 once the changes were compared; <see cref="MarkDirty"/> resets it.
        /// </summary>
        private int _initialized;
        private RemoteProfileModel _profile;

        internal Dispatcher Dispatcher { get; }

        /// <summary>
        /// The changes excluded from this tree.
        /// </summary>
        private TreeModel Excluded { get; }

        /// <summary>
        /// The profile compared with; changing it compares again.
        /// </summary>
        public RemoteProfileModel Profile
        {
            get => _profile;
            set
            {
                _profile = value ?? throw new ArgumentNullException(nameof(value));
                MarkDirty();
            }
        }

        /// <summary>
        /// The root of the local files.
        /// </summary>
        public string LocalDir => Profile.PublishableProject.ProjectHome;

        /// <summary>
        /// Event raised when model knows operation progress.
        /// </summary>
        public event EventHandler<ModelStatusEventArgs> OnStatus;

        public PendingChangesModel(Dispatcher dispatcher, RemoteProfileModel profile, TreeModel excluded)
            : base(profile.ProfileName, "Pending")
        {
            this.Dispatcher = dispatcher;
            this._profile = profile ?? throw new ArgumentNullException(nameof(profile));
            this.Excluded = excluded;

            this.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(IsExpanded))
                {
                    this.LazyInitialize();
                }
            };

            this.LazyInitialize();
        }

        private void LazyInitialize()
        {
            if (this.IsExpanded && Interlocked.Exchange(ref _initialized, 1) == 0)
            {
                Task.Run(() => GuardedOperations.CallAsync(this, () => RefreshAsync()));
            }
        }

        /// <summary>
        /// The changes are out of date (another profile or server): they are compared again.
        /// </summary>
        public void MarkDirty()
        {
            Interlocked.Exchange(ref _initialized, 0);
            LazyInitialize();
        }

        protected override void OnIsRefreshingChanged()
        {
            this.Dispatcher.BeginInvoke(new Action(() => base.OnIsRefreshingChanged()));
        }

        private IPublisher GetPublisher()
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(PendingChangesModel));

            var profileMgr = PublishService.GetOrCreatePublishProfileManager(Profile.PublishableProject);
            var profile = profileMgr.LoadProfile(Profile.ProfileName)
                          ?? throw new PublishException(string.Format(Resources.ProfileNotFound, Profile.ProfileName));

            return profileMgr.CreatePublisher(profile, null);
        }

        /// <summary>
        /// Compares the project's publishable files with the remote site again; the excluded changes stay out.
        /// </summary>
        public override async Task RefreshAsync(CancellationToken cancellation = default)
        {
            if (IsDisposed || IsRefreshing || cancellation.IsCancellationRequested)
                return;

            _initialized = 1;
            IsRefreshing = true;
            IPublisher publisher = null;
            try
            {
                OnStatus?.Invoke(this, ModelStatusEventArgs.Status(Resources.RemoteExplorerGettingFiles));

                var project = Profile.PublishableProject;
                var local = PublishFolderInitializer.LoadFolderHierarchy(project, await project.GetExplicitDirectoriesAsync().ConfigureAwait(false));

                publisher = GetPublisher();
                await publisher.OpenAsync(cancellation).ConfigureAwait(false);
                var changes = await GetChangesAsync(publisher, local, LocalDir, cancellation).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    var excluded = Excluded?.Items.OfType<IPendingNodeModel>().Select(n => n.GetRelativeUri(this)).ToList() ?? new List<string>();
                    Items.Clear();
                    foreach (var change in changes.Where(c => !excluded.Any(x => c.RelativeUri == x || c.RelativeUri.StartsWith(x + "/", StringComparison.Ordinal))))
                    {
                        AddToTree(change);
                    }
                });

                OnStatus?.Invoke(this, ModelStatusEventArgs.Status()); // clear status
            }
            catch (Exception ex)
            {
                if (!cancellation.IsCancellationRequested)
                    OnStatus?.Invoke(this, ModelStatusEventArgs.FromException(ex));
            }
            finally
            {
                if (publisher != null)
                    await publisher.CloseAsync(default(CancellationToken)).ConfigureAwait(false);

                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Puts the change into its folder, creating the folders on its path.
        /// </summary>
        private void AddToTree(PendingFileChangeModel change)
        {
            var items = Items;
            var segments = change.RelativeUri.Split('/');
            for (int i = 0; i < segments.Length - 1; i++)
            {
                var folder = items.OfType<PendingFolderNodeModel>().FirstOrDefault(f => f.Name == segments[i]);
                if (folder == null)
                {
                    items.Add(folder = new PendingFolderNodeModel(segments[i], string.Join("/", segments, 0, i + 1)));
                }

                items = folder.Items;
            }

            items.Add(change);
        }

        /// <summary>
        /// Lists all files and folders of the remote <paramref name="relativeDir"/> and below; the
        /// names are the paths below the site root.
        /// </summary>
        internal static async Task<List<PublishFileInfo>> ListRemoteTreeAsync(IPublisher publisher, string relativeDir, CancellationToken cancellation)
        {
            var result = new List<PublishFileInfo>();
            foreach (var item in await publisher.ListFilesAsync(relativeDir, cancellation).ConfigureAwait(false))
            {
                var uri = PathUtils.NormalizeUriSlashes(relativeDir + PathUtils.UriPathSeparatorString + item.Name);
                result.Add(new PublishFileInfo(null, uri, item.IsFolder));
                if (item.IsFolder)
                {
                    result.AddRange(await ListRemoteTreeAsync(publisher, uri, cancellation).ConfigureAwait(false));
                }
            }

            return result;
        }

        /// <summary>
        /// The files of <paramref name="local"/> that are not on the remote site or whose remote copy
        /// has another content, and the remote files that are not in <paramref name="local"/>, whose
        /// local path below <paramref name="localDir"/> is given.
        /// </summary>
        internal static async Task<List<PendingFileChangeModel>> GetChangesAsync(IPublisher publisher, PublishFolder local, string localDir, CancellationToken cancellation)
        {
            var remote = new HashSet<string>((await ListRemoteTreeAsync(publisher, string.Empty, cancellation).ConfigureAwait(false))
                .Where(f => !f.IsFolder).Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            var changes = new List<PendingFileChangeModel>();

            using (var temp = new TempFilesManager())
            {
                async Task AddChangedAsync(PublishFolder folder)
                {
                    foreach (var file in folder.Files)
                    {
                        var uri = PathUtils.NormalizeUriSlashes(folder.RelativePath + PathUtils.UriPathSeparatorString + file.Name);
                        if (remote.Remove(uri))
                        {
                            // compare with the remote copy
                            var copy = temp.GetNewTempFile();
                            if (!await publisher.GetFilesAsync(folder.RelativePath, new[] { new PublishFileInfo(copy, file.Name, false) }, cancellation).ConfigureAwait(false))
                            {
                                throw new PublishException(Resources.GetFilesFailed);
                            }

                            if (File.ReadAllBytes(copy).SequenceEqual(File.ReadAllBytes(file.FullPath)))
                            {
                                continue;
                            }
                        }

                        changes.Add(new PendingFileChangeModel(file.Name, uri, file.FullPath));
                    }

                    foreach (var child in folder.Folders)
                    {
                        await AddChangedAsync(child).ConfigureAwait(false);
                    }
                }

                await AddChangedAsync(local).ConfigureAwait(false);
            }

            // only on the remote site
            changes.AddRange(remote.Select(uri => new PendingFileChangeModel(uri.Substring(uri.LastIndexOf('/') + 1), uri, Path.Combine(localDir, uri.Replace('/', Path.DirectorySeparatorChar)))));

            return changes;
        }

        /// <summary>
        /// Uploads the given changes (a deleted file is deleted remotely, a folder is done with all
        /// its changes); each one done is removed from <paramref name="items"/>.
        /// </summary>
        public async Task PublishAsync(IList<TreeNodeModel> items, CancellationTokenSource cancellation)
        {
            var publisher = GetPublisher();
            await publisher.OpenAsync(cancellation.Token).ConfigureAwait(false);
            try
            {
                foreach (var item in items.ToList())
                {
                    await PublishAsync(publisher, item, cancellation.Token).ConfigureAwait(false);
                    await Dispatcher.InvokeAsync(() => items.Remove(item));
                }
            }
            finally
            {
                await publisher.CloseAsync(default(CancellationToken)).ConfigureAwait(false);
            }
        }

        private async Task PublishAsync(IPublisher publisher, TreeNodeModel item, CancellationToken cancellation)
        {
            if (item is PendingFileChangeModel file)
            {
                var remote = file.AsRemoteFileNode(this);
                file.Refresh();
                var done = file.IsDeleted
                    ? await publisher.DeleteFilesAsync(remote.RelativeDir, new[] { new PublishFileInfo(null, remote.Name, false) }, cancellation).ConfigureAwait(false)
                    : await publisher.PutFilesAsync(remote.RelativeDir, new[] { new PublishFileInfo(file.FullFilePath, remote.Name, false) }, cancellation).ConfigureAwait(false);
                if (!done)
                {
                    throw new PublishException(string.Format("The file '{0}' could not be published.", file.RelativeUri));
                }
            }
            else if (item is PendingFolderNodeModel)
            {
                foreach (var child in item.Items.ToList())
                {
                    await PublishAsync(publisher, child, cancellation).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Moves the change to the excluded changes.
        /// </summary>
        public async Task ExcludeAsync(IPendingNodeModel node)
        {
            if (node is TreeNodeModel item)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (TryRemoveTreeNode(item))
                        Excluded.Items.Add(item);
                });
            }
        }

        /// <summary>
        /// Moves all the pending changes to the excluded changes.
        /// </summary>
        public async Task ExcludeAllAsync()
        {
            foreach (var item in await Dispatcher.InvokeAsync(() => Items.ToList()))
            {
                await ExcludeAsync(item as IPendingNodeModel);
            }
        }

        /// <summary>
        /// Takes the excluded change back into the pending changes.
        /// </summary>
        public async Task IncludeAsync(IPendingNodeModel node)
        {
            if (node is TreeNodeModel item && await Dispatcher.InvokeAsync(() => Excluded.TryRemoveTreeNode(item)))
            {
                await RefreshAsync();
            }
        }

        /// <summary>
        /// Takes all the excluded changes back into the pending changes.
        /// </summary>
        public async Task RestoreExcludesAsync()
        {
            await Dispatcher.InvokeAsync(() => Excluded.Items.Clear());
            await RefreshAsync();
        }

        public void Dispose()
        {
            this.IsDisposed = true;
            this.OnStatus = null;
        }
    }
}
