using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.TestAdapter.Commands;

namespace PHP.VisualStudio.TestAdapter
{
    /// <summary>
    /// The test adapter's package: its commands on PHPUnit configuration files, the configuration
    /// chosen as the active one, and the pipe that answers the adapter's requests while a solution is open.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [Guid(Constants.guidTestAdapterPkg)]
    public sealed class PhpTestPackage : AsyncPackage
    {
        /// <summary>
        /// The PHPUnit configuration file chosen by the Set Active Config command, or <c>null</c>.
        /// </summary>
        public string PHPUnitConfigFile { get; set; }

        /// <summary>
        /// Answers the test adapter (run by the test host) over <see cref="ProcessPipe"/>.
        /// </summary>
        ProcessPipeServer _pipeServer;

        /// <summary>
        /// Folder of the open solution, or <c>null</c> while no solution is open.
        /// </summary>
        public string SolutionDir
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                if (GetService(typeof(SVsSolution)) is IVsSolution solution &&
                    ErrorHandler.Succeeded(solution.GetSolutionInfo(out var dir, out _, out _)) &&
                    !string.IsNullOrEmpty(dir))
                {
                    return dir;
                }

                return null;
            }
        }

        protected override async System.Threading.Tasks.Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);

            _pipeServer = new ProcessPipeServer(this);
            _pipeServer.Start();

            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            if (await GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService menuService)
            {
                menuService.AddCommand(new SetActiveConfigCommand(this).CreateCommand());
                menuService.AddCommand(new ViewConfigEditorCommand(this).CreateCommand());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pipeServer?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
