using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    /// <summary>
    /// What a launch starts: the debug targets for the given launch options.
    /// </summary>
    public interface IDebugQueryTarget
    {
        Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions);

        Task<int> QueryDebugTargetsCountAsync(DebugLaunchOptions launchOptions);
    }
}
