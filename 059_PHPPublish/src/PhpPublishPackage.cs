using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace PHP.Publish
{
    /// <summary>
    /// The publishing package: offers the publish service (<see cref="IPublishService"/>), the
    /// image diff tool window and the remote explorer.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideService(typeof(IPublishService), IsAsyncQueryable = true)]
    [ProvideToolWindow(typeof(Diff.ImageDiffToolWindow), MultiInstances = true, Style = VsDockStyle.MDI)]
    [ProvideToolWindow(typeof(RemoteExplorer.RemoteExplorer), Style = VsDockStyle.Tabbed, Window = Microsoft.VisualStudio.Shell.Interop.ToolWindowGuids80.SolutionExplorer)]
    [Guid("5A3D1B44-30A2-4C5E-9B0D-7C19E8C2F4A1")]
    public sealed class PhpPublishPackage : AsyncPackage
    {
        /// <summary>
        /// The loaded package; null until the shell has initialized it.
        /// </summary>
        public static PhpPublishPackage Instance { get; private set; }

        internal PhpPublishService PublishService { get; } = new PhpPublishService();

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            Instance = this;

            AddService(typeof(IPublishService), (container, ct, type) => Task.FromResult<object>(PublishService), promote: true);

            await base.InitializeAsync(cancellationToken, progress);
        }
    }
}
