/*
 * Extends launch options with IsDebugging, which is true when the NoDebug flag bit is clear,
 * whatever other flags are set.
 */
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;

namespace Renvilia.VisualStudio.ProjectSystem
{
    static class DebuggerHelpers
    {
        internal static bool IsDebugging(this DebugLaunchOptions launchOptions)
        {
            return ((launchOptions & DebugLaunchOptions.NoDebug) == 0);
        }
    }
}
