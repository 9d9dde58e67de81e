using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    /// <summary>
    /// Launches the web project of a launch profile: the debug targets to start, and the steps
    /// before and after the launch.
    /// </summary>
    internal interface IWebDebugLauncher
    {
        /// <summary>
        /// With <paramref name="useProjectEnvironment"/> the project's own settings and environment
        /// are used; otherwise those of the active launch profile.
        /// </summary>
        Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile, bool useProjectEnvironment);

        Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);

        Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);
    }
}
