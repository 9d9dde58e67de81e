using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.Publish
{
    /// <summary>
    /// Publishes files of a project with one of its profiles: uploads each folder's files, raises
    /// the service's before and after publish events and logs what it did.
    /// </summary>
    internal class Publisher
    {
        private readonly IPhpPublishableProject _project;
        private readonly string _profileName;
        private readonly PublishLogger _logger;

        public Publisher(IPhpPublishableProject project, string profileName, PublishLogger logger)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _profileName = profileName ?? throw new ArgumentNullException(nameof(profileName));
            _logger = logger;
        }

        /// <summary>
        /// Publishes the project's publishable files (and its explicit directories) whose full
        /// path <paramref name="fileFilter"/> accepts.
        /// </summary>
        public async Task PublishAsync(Func<string, bool> fileFilter, CancellationToken cancellation)
        {
            var root = PublishFolderInitializer.LoadFolderHierarchy(_project, await _project.GetExplicitDirectoriesAsync().ConfigureAwait(false));
            await PublishFolderAsync(Filter(root, new PublishFolder(root.Name, root.RelativePath), fileFilter), cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Publishes the given tree; failures are logged and give false.
        /// </summary>
        public bool PublishSelection(PublishFolder selection)
        {
            try
            {
                PublishFolderAsync(selection, CancellationToken.None).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogMessage(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the tree into <paramref name="target"/> with only the files whose full path the
        /// filter accepts (all files when it is null).
        /// </summary>
        internal static PublishFolder Filter(PublishFolder source, PublishFolder target, Func<string, bool> fileFilter)
        {
            foreach (var file in source.Files.Where(f => fileFilter == null || fileFilter(f.FullPath)))
            {
                target.AddFile(file);
            }

            foreach (var folder in source.Folders)
            {
                Filter(folder, target.AddFolder(folder.Name), fileFilter);
            }

            return target;
        }

        private async Task PublishFolderAsync(PublishFolder root, CancellationToken cancellation)
        {
            var service = PhpPublishPackage.Instance.PublishService;
            var profileManager = service.GetOrCreatePublishProfileManager(_project);
            var profile = profileManager.LoadProfile(_profileName)
                ?? throw new PublishException(string.Format(Resources.ProfileNotFound, _profileName));

            var publisher = profileManager.CreatePublisher(profile, _logger);

            service.RaiseBeforePublish(_project, profile.Name);
            _logger?.LogMessage(string.Format("Publishing to '{0}' ...", profile.Name));

            int count;
            await publisher.OpenAsync(cancellation).ConfigureAwait(false);
            try
            {
                count = await PutFolderAsync(publisher, root, cancellation).ConfigureAwait(false);
            }
            finally
            {
                await publisher.CloseAsync(cancellation).ConfigureAwait(false);
            }

            _logger?.LogMessage(string.Format("{0} file(s) published to '{1}'.", count, profile.Name));
            service.RaiseAfterPublish(_project, profile.Name);
        }

        /// <summary>
        /// Uploads the folder's files, then its subfolders; gives the number of files uploaded.
        /// </summary>
        internal static async Task<int> PutFolderAsync(IPublisher publisher, PublishFolder folder, CancellationToken cancellation)
        {
            int count = 0;
            if (folder.Files.Count > 0)
            {
                if (!await publisher.PutFilesAsync(folder.RelativePath, folder.Files, cancellation).ConfigureAwait(false))
                {
                    throw new PublishException(string.Format("The files of '{0}' could not be published.", folder.RelativePath));
                }
                count += folder.Files.Count;
            }

            foreach (var child in folder.Folders)
            {
                count += await PutFolderAsync(publisher, child, cancellation).ConfigureAwait(false);
            }

            return count;
        }
    }
}
