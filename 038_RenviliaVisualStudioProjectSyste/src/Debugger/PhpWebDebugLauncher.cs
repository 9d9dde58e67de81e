/*
 * Starts PHP web debugging from the project system. Each query resolves the project's PHP
 * environment, builds a new PhpWebDebugQueryTarget over it and returns that object's launch
 * settings. Launching turns those settings into native debugger structs, hands them to the Visual
 * Studio async launcher on the main thread, and frees them afterwards. When the launcher reports
 * completion, the callback runs the after-launch step of the most recently built query target, so
 * a query must come before it.
 */
using Renvilia.VisualStudio.PHP.WebApplication;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IProject = Renvilia.PHP.Nodes.Project.IProject;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    public class PhpWebDebugLauncher : DebugLauncherBase
    {

        private readonly Renvilia.PHP.Nodes.Project.IProjectFolder _project;

        /// <summary>
        /// Replaced on every query. OnAfterLaunchAsync reads it, so it is null until
        /// QueryDebugTargetsAsync has run once.
        /// </summary>
        private PhpWebDebugQueryTarget _phpWebDebugQueryTarget;

        public PhpWebDebugLauncher(
            IServiceProvider serviceProvider,
            Renvilia.PHP.Nodes.Project.IProjectFolder project)
            : base(serviceProvider)
        {
            _project = project;
        }

        public override async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
        {
            var resolver = Services.ComponentModel.GetService<Renvilia.PHP.Nodes.Providers.IPhpEnvironmentResolverService>();
            var id = resolver.ResolveId(_project);
            var env = await resolver.ResolveEnvironmentAsync(_project, id);
            // This uses the constructor that records env for disposal, so the environment from the
            // previous query is disposed here if it differs from this one.
            _phpWebDebugQueryTarget = new PhpWebDebugQueryTarget(_serviceProvider, _project.ProjectDir, _project.Settings, (pathMappingProvider) =>
            {
                // The map provider is chosen by the resolved host id. A Custom host gets the
                // project's own directory map provider, and any other host gets one without
                // mappings.
                if (id.HostName == Renvilia.PHP.Nodes.Project.ProjectProperties.KnownHost.Custom)
                {
                    return _project.GetDirectoryMapProvider(pathMappingProvider);
                }

                // Its GetMapping returns an empty list for every remote path, so no
                // remote-to-local path translation is done.
                return new DummyDirectoryMapProvider(_project);
            }, env);
            return await _phpWebDebugQueryTarget.QueryDebugTargetsAsync(launchOptions);
        }

        public override async Task LaunchAsync(DebugLaunchOptions launchOptions)
        {
            try
            {
                // Settings are queried again here rather than reused. This rebuilds the query
                // target and calls the environment's LaunchServer once more.
                var settings = await QueryDebugTargetsAsync(launchOptions);
                var launchCb = new LaunchCompleteCallback(launchOptions, this);
                await DoLaunchAsync(launchCb, settings.ToArray());
            }
            catch (Exception ex)
            {
                // Any failure while querying or launching aborts the PHP debugger and shows the
                // message to the user. The exception is not rethrown.
                global::PHP.VisualStudio.Debugger.PhpDebugger.Abort();
                global::PHP.Project.Utils.ShowErrorMessage(_serviceProvider, String.Format(Resources.UnableToStartDebugging, ex.Message));
            }
        }

        protected async Task DoLaunchAsync(IVsDebuggerLaunchCompletionCallback cb, params IDebugLaunchSettings[] launchSettings)
        {
            // With nothing to launch, completion is still signalled, so the after-launch browser
            // step runs. An hr of 0 (S_OK) and a count of 0 report success with no processes.
            if (launchSettings.Length == 0)
            {
                cb.OnComplete(0, 0, null);

                return;
            }

            var launchSettingsNative = launchSettings.Select(GetDebuggerStruct4).ToArray();

            try
            {
                // The debugger launch service is obtained and called only after switching to the
                // UI thread.
                await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                
                var svc = await Services.GetServiceAsync<IVsDebuggerLaunchAsync>();
                svc.LaunchDebugTargetsAsync((uint)launchSettingsNative.Length, launchSettingsNative, cb);
            }
            finally
            {
                // The native structs are freed whether or not the launch call throws.
                foreach (var x in launchSettingsNative)
                {
                    FreeDebuggerStruct(x);
                }
            }
        }

        private Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions)
        {
            return _phpWebDebugQueryTarget.OnAfterLaunchAsync(launchOptions);
        }

        private class DummyDirectoryMapProvider : DirectoryMapProvider
        {
            public DummyDirectoryMapProvider(Renvilia.PHP.Nodes.Project.IProjectFolder projectFolder) : base(projectFolder)
            {
            }

            public override IReadOnlyList<global::PHP.VisualStudio.Debugger.DirectoryMap> GetMapping(string remotePath)
            {
                return Array.Empty<global::PHP.VisualStudio.Debugger.DirectoryMap>();
            }
        }

        private class LaunchCompleteCallback : IVsDebuggerLaunchCompletionCallback
        {
            private readonly DebugLaunchOptions _launchOptions;
            private readonly PhpWebDebugLauncher _webDebugLauncher;

            public LaunchCompleteCallback(DebugLaunchOptions launchOptions, PhpWebDebugLauncher webDebugLauncher)
            {
                _launchOptions = launchOptions;
                _webDebugLauncher = webDebugLauncher;
            }

            /// <summary>
            /// hr and the process info are ignored, so the after-launch step runs on success and
            /// failure alike. JoinableTaskFactory.Run blocks the calling thread until it finishes.
            /// </summary>
            public void OnComplete(int hr, uint debugTargetCount, VsDebugTargetProcessInfo[] processInfoArray)
            {
                Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    await _webDebugLauncher.OnAfterLaunchAsync(this._launchOptions);
                });
            }
        }
    }
}
