/*
 * Builds the list of debug launch settings for a PHP web project. It validates the PHP
 * environment, starts its web server, optionally adds a PHP debug target set up through a proxy,
 * and adds browser targets for the launch URL. A static field shared by all instances holds the
 * environment from the last instance built with the path-based constructor, so building a new
 * instance with another environment disposes the old one. When Visual Studio runs elevated, the
 * browsers to open are kept in BrowsersToLaunchAfterAttach and opened unelevated by
 * OnAfterLaunchAsync.
 */
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.PHP.WebApplication;
using Renvilia.VisualStudio.ProjectSystem.Wrappers;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Project;
using PHP.VisualStudio.Debugger;
using PHP.VisualStudio.Language.Nodes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    internal class PhpWebDebugQueryTarget : IDebugQueryTarget
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly string _projectDir;
        private readonly IProjectSettingsStorage _settings;
        private readonly IPhpEnvironment _env;
        private readonly Func<IPathMappingProvider, IDirectoryMapProvider> _getMapProvider;
        private readonly IProject _project;
        /// <summary>
        /// Shared by all instances. It is set only by the path-based constructor and cleared after
        /// the next instance with a different environment disposes it.
        /// </summary>
        private static IPhpEnvironment _environmentToBeDisposed;

        private IBrowserDebugLaunchSettingsHelper BrowserLaunchHelper => Services.ComponentModel.GetService<IBrowserDebugLaunchSettingsHelper>();
        private IVsWrappersFactory VsWrappers => Services.ComponentModel.GetService<IVsWrappersFactory>();

        public string XdebugIdeKey => _settings.XdebugIdeKey(_projectDir);

        /// <summary>
        /// Set only when Visual Studio runs elevated. Otherwise it stays null, which
        /// OnAfterLaunchAsync treats the same as empty.
        /// </summary>
        public List<DebugLaunchSettings> BrowsersToLaunchAfterAttach { get; protected set; }


        /// <summary>
        /// This constructor passes false, so its environment is never tracked for disposal. It is
        /// also the only constructor that sets _project, which GetProjectWrapper needs.
        /// </summary>
        public PhpWebDebugQueryTarget(IServiceProvider serviceProvider, IProject project, IProjectSettingsStorage settings, IPhpEnvironment env)
            : this(serviceProvider, project.ProjectDir, settings, pm => project.GetDirectoryMapProvider(pm), env, false)
        {
            _project = project;
        }

        public PhpWebDebugQueryTarget(IServiceProvider serviceProvider, string projectDir, IProjectSettingsStorage settings, Func<IPathMappingProvider, IDirectoryMapProvider> getMapProvider, IPhpEnvironment env)
            : this(serviceProvider, projectDir, settings, getMapProvider, env, true)
        {
        }

        private PhpWebDebugQueryTarget(IServiceProvider serviceProvider, string projectDir, IProjectSettingsStorage settings, Func<IPathMappingProvider, IDirectoryMapProvider> getMapProvider, IPhpEnvironment env, bool disposeThisEnvironmentOnNextRun)
        {
            _serviceProvider = serviceProvider;
            _projectDir = projectDir;
            _settings = settings;
            _getMapProvider = getMapProvider;

            // Disposal happens only when the stored environment differs from the new one, so two
            // queries with the same environment keep it alive. A stored environment that is not
            // IDisposable is not cleared here.
            if (env != _environmentToBeDisposed && _environmentToBeDisposed != null)
            {
                var disposable = _environmentToBeDisposed as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                    _environmentToBeDisposed = null;
                }
            }

            if (disposeThisEnvironmentOnNextRun)
            {
                _environmentToBeDisposed = env;
            }

            _env = env;
        }

        public async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
        {
            List<DebugLaunchSettings> launchTargets = new List<DebugLaunchSettings>();

            // Because of short-circuit evaluation, the license is demanded only for a debugging
            // launch. A denied license turns the launch into a plain run without the PHP debug
            // target.
            bool debugPhp = DebuggerHelpers.IsDebugging(launchOptions)
                && LicensingUtils.DemandDebuggerLicense();

            DebugLaunchHelpers.ValidateEnvironment(_env, debugPhp);

            var envLauncher = DebugLaunchHelpers.GetEnvironmentLauncher(_env);
            DebugLaunchHelpers.RequiresWebEnvLauncher(envLauncher);

            var launchSettings = new LaunchSettings(_projectDir, _settings, envLauncher);

            try
            {
                // The server is started on every query, including queries made only to count
                // targets. Its port is passed to the PHP debug setup.
                int launcherPort = envLauncher.LaunchServer();

                if (debugPhp)
                {
                    // The PHP target is added before any browser targets, so it is first in the
                    // returned list.
                    launchTargets.Add(await DebugLaunchHelpers.SetupPhpDebugLaunchWithProxy(
                        _serviceProvider,
                        launchOptions,
                        _getMapProvider(envLauncher),
                        envLauncher,
                        launchSettings,
                        launcherPort,
                        XdebugIdeKey
                        ));
                }

                Uri webRootUri;

                // A launch URL that is not an absolute URI yields no browser targets. That leaves
                // only the PHP target, or an empty list when not debugging.
                if (Uri.TryCreate(launchSettings.GetLaunchUrl(), UriKind.Absolute, out webRootUri))
                {
                    var browserTargets = await QueryBrowserDebugTargetsAsync(
                        launchOptions,
                        DebugLaunchHelpers.WithXdebugQuery(webRootUri, debugPhp, envLauncher, XdebugIdeKey),
                        launchSettings.WebRoot
                        );

                    launchTargets.AddRange(browserTargets);
                }

            }
            catch (Exception ex)
            {
                // The exception is recorded and then rethrown unchanged, so the caller's error
                // handling still runs.
                TrackHelpers.TrackException(ex, new Dictionary<string, string>(), null);
                throw;
            }

            return launchTargets;
        }

        public async Task<List<DebugLaunchSettings>> QueryBrowserDebugTargetsAsync(DebugLaunchOptions launchOptions, string url, string webRoot)
        {
            List<DebugLaunchSettings> allBrowserLaunchTargets = BrowserLaunchHelper.GetAllBrowserLaunchTargets(url, webRoot, GetProjectWrapper(), launchOptions);
            var vsWrapper = VsWrappers.GetVsShellWrapper();
            bool vsIsElevated = await vsWrapper.IsVsRunningElevatedAsync();
            if (vsIsElevated)
            {
                // Only in the elevated case is the helper's result kept for OnAfterLaunchAsync. In
                // both cases, the list object passed to the helper is what gets returned.
                BrowsersToLaunchAfterAttach = BrowserLaunchHelper.RemoveChromeBrowsersNotBeingDebugged(allBrowserLaunchTargets);
            }
            return allBrowserLaunchTargets;
        }

        /// <summary>
        /// Runs the whole query, with its validation and server start, just to count the results.
        /// </summary>
        public async Task<int> QueryDebugTargetsCountAsync(DebugLaunchOptions launchOptions)
        {
            IReadOnlyList<IDebugLaunchSettings> allDebugTargets = await QueryDebugTargetsAsync(launchOptions);
            return allDebugTargets.Count;
        }

        private IVsProjectWrapper GetProjectWrapper()
        {
            // Instances built from a project directory have no project, so the browser helper
            // receives null.
            if (_project == null)
            {
                return null;
            }

            var vsHierarchy = _project.GetService<IVsHierarchy>();
            return VsWrappers.GetVsProjectWrapper(vsHierarchy);
        }

        public async Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions)
        {
            // The property is read once into a local, so the check and the launch use the same
            // list.
            var browsersCopy = this.BrowsersToLaunchAfterAttach;
            if (!browsersCopy.IsNullOrEmpty())
            {
                BrowserLaunchHelper.LaunchBrowsersUnelevated(browsersCopy);
            }
        }
    }
}
