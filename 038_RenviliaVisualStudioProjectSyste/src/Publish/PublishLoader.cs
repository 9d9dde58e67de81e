/*
 * Loads the publish service for PHP web application projects when the project system loads its
 * dynamic components. LoadAsync creates a helper once and starts its one-time async initialization
 * on the thread pool without waiting for it. That initialization switches to the main thread and
 * fetches the publish service through the wrappers factory. UnloadAsync and Dispose release the
 * helper, so a later load builds a fresh one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Threading;

using Renvilia.VisualStudio.ProjectSystem.Wrappers;

using PHP.Publish;

using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.ProjectSystem.Publish
{
    /// <summary>
    /// Loader for WebPublish
    /// </summary>
    [Export("Microsoft.VisualStudio.ProjectSystem.UnconfiguredProject", typeof(IProjectDynamicLoadComponent))]
    [AppliesTo("PHPWebApp")]
    internal class PublishLoader : OnceInitializedOnceDisposed, IProjectDynamicLoadComponent
    {
        /// <summary>
        /// Initialized from the constant declared below; constants are compile-time values, so the
        /// declaration order does not matter.
        /// </summary>
        public static readonly Guid PhpPublishPackageGuid = new Guid(PhpPublishPackageGuidString);
        public const string PhpPublishPackageGuidString = "87261B7D-2DB7-4346-A105-7241DF592C9B";

        #region MEF Imports

        [Import]
        public IUnconfiguredProjectCommonServices UncofiguredProjectManagerService { get; set; }

        [Import]
        public IUnconfiguredProjectServices UnconfiguredProjectServices { get; set; }

        [Import]
        public IVsWrappersFactory WrappersFactory { get; set; }

        #endregion

        public async Task LoadAsync()
        {
            EnsureInitialized();

            if (_loadHelper == null)
            {
                // Reuses an existing helper on repeated loads, and the helper ties its async work
                // to the project's joinable task context.
                _loadHelper = new LoadHelper(this, UncofiguredProjectManagerService.ThreadingService.JoinableTaskContext);
            }

            // This is fire-and-forget: LoadAsync completes before the service is fetched, and
            // failures in that work are not observed here.
            _ = Task.Run(_loadHelper.EnsureInitializedAsync);
        }

        public async Task UnloadAsync()
        {
            if (_loadHelper != null)
            {
                // Cleared after disposal so the next LoadAsync constructs a new helper instead of
                // reusing a disposed one.
                await _loadHelper.DisposeAsync();
                _loadHelper = null;
            }
        }

        protected override void Initialize()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (_loadHelper != null)
            {
                _loadHelper.Dispose();
                _loadHelper = null;
            }
        }

        private LoadHelper _loadHelper;

        private class LoadHelper : OnceInitializedOnceDisposedAsync
        {
            private PublishLoader PublishLoader { get; }

            private IPublishService _publishService;

            public LoadHelper(PublishLoader publishLoader, JoinableTaskContextNode joinableTaskContextNode) : base(joinableTaskContextNode)
            {
                PublishLoader = publishLoader;
            }

            public Task EnsureInitializedAsync()
            {
                // The base class runs InitializeCoreAsync at most once, however often this is
                // called.
                return InitializeAsync();
            }

            protected override async Task DisposeCoreAsync(bool initialized)
            {
                _disposed = true;
            }

            private bool _disposed = false;

            protected override async Task InitializeCoreAsync(CancellationToken cancellationToken)
            {
                // Service retrieval starts on the UI thread, and the cancellation token is
                // honoured during the switch.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

                _publishService = await PublishLoader.WrappersFactory.GetServiceAsync<IPublishService, IPublishService>();

                if (_disposed)
                {
                    return;
                }
            }
        }
    }
}
