/*
 * Supplies debug launch targets for PHP console (non-web) projects whose launch profile command
 * name is "Project". QueryDebugTargetsAsync maps the configured project to its PHP project and
 * resolves a CLI environment. It then wraps the project settings and the current launch-settings
 * snapshot, and hands target creation to a CLI query target. The before- and after-launch hooks do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.ProjectSystem.Debugger;
using Renvilia.VisualStudio.Shell;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// Launch provider for standalone PHP console scripts.
    /// </summary>
    [Export(typeof(IDebugProfileLaunchTargetsProvider))]
    [AppliesTo("LaunchProfiles & PHP & !PHPWebApp & !Managed")]
    [Order(20)]
    class PHPConsoleDebugProfileLaunchTargetsProvider : IDebugProfileLaunchTargetsProvider
    {
        /// <summary>
        /// Whether Runner should wait after the script has been executed to see the the debug output.
        /// </summary>
        /// <remarks>In the future this value could be read from the Debug>Profile</remarks>
        public static bool WaitOnExitNoDebug = true;

        /// <summary>
        /// Configured project supplied by MEF through the importing constructor; it is the object
        /// used to look up the PHP project.
        /// </summary>
        private readonly ConfiguredProject _project;

        [Import] private IProjectManagerService ProjectManagerService { get; set; }

        [Import] private IPhpEnvironmentResolverService PhpEnvironmentResolverService { get; set; }

        [Import] private ILaunchSettingsProvider LaunchSettingsProvider { get; set; }

        [ImportingConstructor]
        public PHPConsoleDebugProfileLaunchTargetsProvider(ConfiguredProject project)
        {
            _project = project;
        }

        public Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            return Task.CompletedTask;
        }

        public Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            return Task.CompletedTask;
        }

        public async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(
            DebugLaunchOptions launchOptions,
            ILaunchProfile profile)
        {
            // Only debugging launches demand the debugger license; NoDebug launches skip the
            // check.
            if (launchOptions.IsDebugging())
            {
                LicensingUtils.DemandDebuggerLicense();
            }

            var project = ProjectManagerService.TryGetProjectFromObject(_project);
            DebugLaunchHelpers.RequiresPhpProj(project);

            // The environment id resolved for the project is converted with WithCLI before the
            // environment itself is resolved and then checked by RequiresCliEnv.
            var envId = PhpEnvironmentResolverService.ResolveId(project).WithCLI();
            var env = await PhpEnvironmentResolverService.ResolveEnvironmentAsync(project, envId);
            DebugLaunchHelpers.RequiresCliEnv(env);

            // If LaunchSettingsProvider was not supplied, the null-conditional passes a null
            // snapshot to the storage.
            var settingsStorage = new LaunchProfileSettingsStorage(project.Settings, LaunchSettingsProvider?.CurrentSnapshot);
            var target = new PhpCliDebugQueryTarget(settingsStorage, env);

            return await target.QueryDebugTargetsAsync(launchOptions);
        }

        public bool SupportsProfile(ILaunchProfile profile)
        {
            // Only profiles whose command name is exactly "Project" are handled; string equality
            // here is ordinal and case-sensitive.
            if (profile.CommandName == "Project")
            {
                return true;
            }

            return false;
        }
    }
}
