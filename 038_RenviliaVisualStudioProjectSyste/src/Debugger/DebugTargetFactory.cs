/*
 * Maps a browser executable path to its debug target by asking each known target, in list order,
 * whether it matches as launcher.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    internal class DebugTargetFactory
    {
        private static readonly List<IDebugTarget> SupportedDebugTargets = new List<IDebugTarget>
        {
                new EdgeDebugTarget(),
                new MSEdgeDebugTarget(),
                new InternetExplorerDebugTarget(),
                new ChromeDebugTarget(),
                new FirefoxDebugTarget(),
                new OperaDebugTarget(),
                new SafariDebugTarget()
        };

        public static IDebugTarget GetDebugTargetByLauncher(string executable)
        {
            // Unknown executables get a DefaultDebugTarget named after the file, which throws for
            // null or empty input.
            return SupportedDebugTargets.FirstOrDefault(x => x.MatchesLauncher(executable)) ?? new DefaultDebugTarget(executable);
        }
    }
}
