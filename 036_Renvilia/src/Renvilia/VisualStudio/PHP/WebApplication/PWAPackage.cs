using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Project;
using PHP.Publish;
using Task = System.Threading.Tasks.Task;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Hosts the PHP web application flavor: registers its project factory and gives the flavor
    /// the shell services it asks for. The last package initialized is <see cref="Instance"/>.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideProjectFactory(typeof(PWAProjectFactory), null, null, null, null, null)]
    [Guid(Constants.guidPWAPkgString)]
    public sealed class PWAPackage : AsyncPackage
    {
        private IBrowserDebugTargetSelectionService _browserDebugSelection;

        public static PWAPackage Instance { get; private set; }

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            Instance = this;
            RegisterProjectFactory(new PWAProjectFactory(this));
        }

        /// <summary>
        /// The publish service of the publish package, or null while it is not installed.
        /// </summary>
        internal IPublishService PublishService => GetService(typeof(IPublishService)) as IPublishService;

        internal IPhpOptionsService GetPhpOptionsService() => GetService(typeof(IPhpOptionsService)) as IPhpOptionsService;

        internal IPhpInterpretersService GetPhpInterpretersService() => GetService(typeof(IPhpInterpretersService)) as IPhpInterpretersService;

        /// <summary>
        /// The IDE's name as the shell reports it, used as the caption of message boxes.
        /// </summary>
        internal string GetProductName()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (GetService(typeof(SVsShell)) is IVsShell shell &&
                ErrorHandler.Succeeded(shell.GetProperty((int)__VSSPROPID5.VSSPROPID_AppBrandName, out object name)) &&
                name is string text)
            {
                return text;
            }
            return string.Empty;
        }

        /// <summary>
        /// Full path of iexplore.exe, or null when Internet Explorer is not installed.
        /// </summary>
        internal string GetIEPath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Internet Explorer", "iexplore.exe");
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// The web tools' browser selection where it is installed, the basic one over the IDE's
        /// document previewers otherwise. Created once.
        /// </summary>
        internal IBrowserDebugTargetSelectionService GetBrowserDebugSelectionService()
        {
            if (_browserDebugSelection == null)
            {
                var webToolsType = Type.GetType("Microsoft.VisualStudio.Web.Application.BrowserDebugTargetSelection, Microsoft.VisualStudio.Web.Application", false);
                var webTools = webToolsType != null ? GetService(webToolsType) : null;
                _browserDebugSelection = (webTools != null ? BrowserDebugTargetSelectionServiceWrapper.TryCreate(webTools) : null)
                    ?? new BasicBrowserDebugTargetSelection();
            }
            return _browserDebugSelection;
        }
    }
}
