/*
 * A MEF-exported provider that mirrors the browser selection service's information into a dataflow
 * pipeline. The first read of CurrentSnapshot or BrowserSourceBlock builds the pipeline: a
 * TransformBlock stores each posted snapshot as current and forwards it to a BroadcastBlock, which
 * is exposed as BrowserSourceBlock. It then connects to the service on the UI thread. Each
 * BrowserInformationChanged event fetches fresh information on the main thread and posts it
 * through the same pipeline. SetSelectedBrowser forwards a name to the service. Dispose
 * unsubscribes on the UI thread, removes the internal link and completes the entry block.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks.Dataflow;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Web.Application;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger.Browser
{
    // Inside the namespace, so its GetService<Interface, Service> wins over the shell's
    // GetService<Service, Interface>.
    using Renvilia.VisualStudio.ProjectSystem.Wrappers;

    /// <summary>
    /// Keeps track of the currently selected IBrowserInformation object.
    /// </summary>
    [Export(typeof(IWebBrowserProvider))]
    internal class WebBrowserProvider : IWebBrowserProvider
    {
        /// <summary>
        /// Lock that makes EnsureInitialized build the pipeline once even when first reached from
        /// several threads.
        /// </summary>
        private readonly object _syncObject = new object();
        private IReceivableSourceBlock<IBrowserInformation> _browserPublicBlock;
        private IDisposable _browserProviderLink;
        private bool _isInitialized;
        /// <summary>
        /// Entry point of the pipeline; every posted snapshot becomes CurrentSnapshot before it is
        /// forwarded.
        /// </summary>
        protected TransformBlock<IBrowserInformation, IBrowserInformation> _updateBrowsersSubmissionBlock;

        [ImportingConstructor]
        public WebBrowserProvider([Import(typeof(SVsServiceProvider))] IServiceProvider serviceProvider, IVsWrappersFactory vsWrappersFactory)
        {
            ServiceProvider = serviceProvider;
            VsWrappersFactory = vsWrappersFactory;
        }

        private IServiceProvider ServiceProvider
        {
            get;
        }

        private IVsWrappersFactory VsWrappersFactory
        {
            get;
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Stays null until the service first returns information.
        /// </summary>
        private IBrowserInformation _currentSnapshot;

        public IBrowserInformation CurrentSnapshot
        {
            get
            {
                // When this first runs off the UI thread, the service connection is only queued,
                // so the value can still be null right afterwards.
                EnsureInitialized();
                return _currentSnapshot;
            }
            private set
            {
                _currentSnapshot = value;
            }
        }

        public IReceivableSourceBlock<IBrowserInformation> BrowserSourceBlock
        {
            get
            {
                EnsureInitialized();
                return _browserPublicBlock;
            }
        }

        public void EnsureInitialized()
        {
            lock (_syncObject)
            {
                if (!_isInitialized)
                {
                    // The flag is set before Initialize runs, so an exception there is not retried
                    // on later calls.
                    _isInitialized = true;
                    Initialize();
                }
            }
        }

        private void Initialize()
        {
            _updateBrowsersSubmissionBlock = new TransformBlock<IBrowserInformation, IBrowserInformation>(browsers =>
            {
                UpdateSnapshot(browsers);
                // Forwards the value just stored on to the broadcast block.
                return CurrentSnapshot;
            });

            // A BroadcastBlock holds only the latest value and offers it to each linked target,
            // including targets linked later. The identity function hands out the same object
            // rather than a copy.
            var publicBlock = new BroadcastBlock<IBrowserInformation>(s => s);
            // With PropagateCompletion, completing the transform block also completes the public
            // block while they are still linked.
            _browserProviderLink = _updateBrowsersSubmissionBlock.LinkTo(
                publicBlock,
                new DataflowLinkOptions { PropagateCompletion = true });

            _browserPublicBlock = publicBlock;

            var vsThreading = VsWrappersFactory.GetVsThreadingWrapper();
            // The service is used only on the UI thread. From any other thread, the connection is
            // queued with RunAsync and not awaited.
            if (vsThreading.IsOnUIThread)
            {
                ConnectToBrowserSvc();
            }
            else
            {
                vsThreading.RunAsync(async () =>
                {
                    await vsThreading.SwitchToMainThreadAsync();
                    ConnectToBrowserSvc();
                });
            }
        }

        private void UpdateSnapshot(IBrowserInformation browserInfo)
        {
            CurrentSnapshot = browserInfo;
        }

        private void ConnectToBrowserSvc()
        {
            var browserService = ServiceProvider.GetService<IBrowserDebugTargetSelectionService2, IBrowserDebugTargetSelectionService>();
            // With no service, no event is subscribed and the snapshot stays null.
            if (browserService != null)
            {
                browserService.BrowserInformationChanged += BrowserSvc_BrowserInformationChanged;

                var browsers = browserService.GetBrowserInformation();
                if (browsers != null)
                {
                    // The snapshot is stored directly as well as posted, so CurrentSnapshot is set
                    // at once without waiting for the transform block to run.
                    UpdateSnapshot(browsers);
                    _updateBrowsersSubmissionBlock.Post(browsers);
                }
            }
        }

        public void SetSelectedBrowser(string browserName)
        {
            // Throws when called off the UI thread, so callers must switch to it first.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SetSelectedBrowser));

            var browserService = ServiceProvider.GetService<IBrowserDebugTargetSelectionService2, IBrowserDebugTargetSelectionService>();
            browserService?.SelectBrowser(browserName);
        }

        /// <summary>
        /// The event carries no data, so fresh information is fetched on the main thread and posted
        /// to the pipeline. The task is not awaited.
        /// </summary>
        private void BrowserSvc_BrowserInformationChanged()
        {
            var vsThreading = VsWrappersFactory.GetVsThreadingWrapper();
            vsThreading.RunAsync(async () =>
            {
                await vsThreading.SwitchToMainThreadAsync();
                var browserService = ServiceProvider.GetService<IBrowserDebugTargetSelectionService2, IBrowserDebugTargetSelectionService>();

                if (browserService != null)
                {
                    var browserInfo = browserService.GetBrowserInformation();
                    if (browserInfo != null)
                    {
                        _updateBrowsersSubmissionBlock.Post(browserInfo);
                    }
                }
            });
        }

        public void Dispose()
        {
            var vsThreading = VsWrappersFactory.GetVsThreadingWrapper();

            // Blocks until the handler is removed. Any exception from the lookup or the removal is
            // swallowed so disposal continues.
            ThreadHelper.JoinableTaskFactory.Run(async () =>
            {
                // Testing shows the the browser provider must be unsubscribed on the UI thread
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                try
                {
                    var browserService = ServiceProvider.GetService<IBrowserDebugTargetSelectionService2, IBrowserDebugTargetSelectionService>();
                    if (browserService != null)
                    {
                        browserService.BrowserInformationChanged -= BrowserSvc_BrowserInformationChanged;
                    }
                }
                catch
                {
                }
            });
            
            if (_browserProviderLink != null)
            {
                _browserProviderLink.Dispose();
                _browserProviderLink = null;
            }

            if (_updateBrowsersSubmissionBlock != null)
            {
                // Completing the block makes it decline any further posts.
                _updateBrowsersSubmissionBlock.Complete();
            }

            IsDisposed = true;
        }
    }
}
