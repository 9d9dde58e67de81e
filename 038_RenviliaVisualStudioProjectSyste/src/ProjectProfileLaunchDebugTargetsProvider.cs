using Renvilia.VisualStudio.ProjectSystem.Debugger;

using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;

namespace Renvilia.VisualStudio.ProjectSystem
{
    /// <summary>
    /// The native JSON command for Debug -> Start without debugging is `launchSettings.json`.
    /// Debug -> Start with debugging by default uses the web page we launch after starting the service.
    /// See also: https://github.com/dotnet/project-system/blob/master/docs/launch-setting-extensibility.md
    /// </summary>
    [Export(typeof(IDebugProfileLaunchTargetsProvider))]
    [AppliesTo("LaunchProfiles & PHP & PHPWebApp & !Managed")]
    [Order(20)]
    class ProjectProfileLaunchDebugTargetsProvider : IDebugProfileLaunchTargetsProvider
    {
        /// <summary>
        /// All lifecycle calls are forwarded to the shared web launcher.
        /// </summary>
        [Import]IWebDebugLauncher WebProjectLauncher { get; set; }

        public Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            return this.WebProjectLauncher.OnAfterLaunchAsync(launchOptions, profile);
        }

        public Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            return this.WebProjectLauncher.OnBeforeLaunchAsync(launchOptions, profile);
        }

        public Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile)
        {
            // The "Project" profile launches with the project's own settings and environment.
            return WebProjectLauncher.QueryDebugTargetsAsync(launchOptions, profile, useProjectEnvironment: true);
        }

        public bool SupportsProfile(ILaunchProfile profile)
        {
            // Only profiles with the "Project" command name are claimed by this provider.
            if (profile.CommandName == "Project")
            {
                return true;
            }

            return false;
        }
    }
}
