/*
 * Starts a PHP web-site Xdebug session when the project is debugged. QueryDebugTargetsAsync finds
 * the IProject behind the host object and picks settings and an environment. With
 * useProjectEnvironment they come from the project; otherwise they come from the active launch
 * profile. It then builds a PhpWebDebugQueryTarget, stores it in a field and asks it for the debug
 * targets. OnAfterLaunchAsync forwards to that stored target, so it needs an earlier query on the
 * same instance. OnBeforeLaunchAsync does nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.Nodes.Project.Helpers;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    /// <summary>
    /// Initiates a Web-site Xdebug session for a project. This launcher services project F5.
    /// </summary>
    [Export(typeof(IWebDebugLauncher))]
    internal class WebDebugProjectLauncher : IWebDebugLauncher
    {
        /// <summary>
        /// Holds the target from the latest QueryDebugTargetsAsync call; it stays null until the
        /// first one.
        /// </summary>
        PhpWebDebugQueryTarget _phpWebDebugQueryTarget;
        object HostObject { get; }

        [Import]
        IProjectManagerService ProjectManagerService { get; set; }

        [Import]
        IPhpEnvironmentResolverService PhpEnvironmentResolverService { get; set; }

        [Import]
        ILaunchSettingsProvider LaunchSettingsProvider { get; set; }

        [Import(typeof(SVsServiceProvider))] IServiceProvider ServiceProvider
        {
            get; set;
        }


        /// <summary>
        /// Initializes the new instance of <see cref="WebDebugProjectLauncher"/>.
        /// </summary>
        [ImportingConstructor]
        public WebDebugProjectLauncher(
            ConfiguredProject project,
            IUnconfiguredProjectServices unconfiguredProjectServices)
        {
            HostObject = unconfiguredProjectServices.HostObject;
        }

        private bool TryResolveProject(out IProject project)
        {
            // Looks the project up from the host object; a null result makes TryResolveProject
            // return false.
            project = GuardedOperations.Call<IProject>(
                this,
                () =>{
                    return ProjectManagerService.TryGetProjectFromObject(HostObject);
                },
                null);
            
            return project != null;
        }

        public Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            // Uses the target stored by the preceding QueryDebugTargetsAsync call.
            return _phpWebDebugQueryTarget.OnAfterLaunchAsync(launchOptions);
        }

        public Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            return Task.CompletedTask;
        }

        public async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile, bool useProjectEnvironment)
        {
            if (!this.TryResolveProject(out IProject project))
            {
                throw new InvalidOperationException("Cannot initiate debug session. PHP project is not available.");
            }
            (IProjectSettingsStorage settings, IPhpEnvironment environment) = await ResolveSettingsAndEnvironment(profile, useProjectEnvironment, project);

            // Each query creates a new target and replaces the one used by OnAfterLaunchAsync.
            _phpWebDebugQueryTarget = new PhpWebDebugQueryTarget(ServiceProvider, project, settings, environment);
            return await this._phpWebDebugQueryTarget.QueryDebugTargetsAsync(launchOptions);
        }

        private async Task<(IProjectSettingsStorage, IPhpEnvironment)> ResolveSettingsAndEnvironment(ILaunchProfile profile, bool useProjectEnvironment, IProject project)
        {
            IProjectSettingsStorage settings;
            IPhpEnvironment environment;
            if (useProjectEnvironment)
            {
                settings = project.Settings;
                environment = project.Environment;
            }
            else
            {
                // A missing provider leaves the snapshot null, and the host name below is then
                // null.
                var launchSettings = LaunchSettingsProvider?.CurrentSnapshot;

                // Wrapping makes values from the active profile win over the project's own
                // settings.
                settings = new LaunchProfileSettingsStorage(project.Settings, launchSettings);

                environment = await PhpEnvironmentResolverService.ResolveEnvironmentAsync(
                    new DummyProjectFolder(project.ProjectName, project.ProjectDir) { Settings = settings },
                    new PhpEnvironmentId
                    {
                        RuntimeName = "PHP",
                        RuntimeVersion = project.Settings.GetProperty(ProjectProperties.RuntimeVersion),
                        Path = project.Settings.GetProperty(ProjectProperties.RuntimePath),
                        HostName = launchSettings != null ? (string)launchSettings.ActiveProfile.LaunchProfileToHostName() : null,
                        Type = EnvironmentType.Remote
                    });

            }
            return (settings, environment);
        }
    }
}
