// Stand-in for the project system's Visual Studio layer (Microsoft.VisualStudio.ProjectSystem.VS),
// which no registry serves: the debug launch contracts, only the members that the parts call.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.ProjectSystem.VS.Debug
{
    /// <summary>
    /// How a launch was asked for; the values are those of the debugger's launch flags.
    /// </summary>
    [Flags]
    public enum DebugLaunchOptions
    {
        NoDebug = (int)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug,
        StopDebuggingOnEnd = (int)__VSDBGLAUNCHFLAGS.DBGLAUNCH_StopDebuggingOnEnd,
        WaitForAttachComplete = (int)__VSDBGLAUNCHFLAGS.DBGLAUNCH_WaitForAttachComplete,
        /// <summary>
        /// Attach to the process the target names rather than start one; no launch flag carries it.
        /// </summary>
        AttachToSpecifiedProcess = 0x10000000,
    }

    public enum DebugLaunchOperation
    {
        CreateProcess = (int)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess,
        AlreadyRunning = (int)DEBUG_LAUNCH_OPERATION.DLO_AlreadyRunning,
    }

    /// <summary>
    /// One debug target to launch or attach to.
    /// </summary>
    public interface IDebugLaunchSettings
    {
        DebugLaunchOperation LaunchOperation { get; }

        string Executable { get; }

        string Arguments { get; }

        string CurrentDirectory { get; }

        string Options { get; }

        string RemoteMachine { get; }

        Guid LaunchDebugEngineGuid { get; }

        IList<Guid> AdditionalDebugEngines { get; }

        DebugLaunchOptions LaunchOptions { get; }

        IDictionary<string, string> Environment { get; }

        bool SendToOutputWindow { get; }

        int ProcessId { get; }

        Guid PortSupplierGuid { get; }

        string PortName { get; }
    }

    public class DebugLaunchSettings : IDebugLaunchSettings
    {
        public DebugLaunchSettings(DebugLaunchOptions launchOptions)
        {
            LaunchOptions = launchOptions;
        }

        public DebugLaunchOperation LaunchOperation { get; set; }

        public string Executable { get; set; }

        public string Arguments { get; set; }

        public string CurrentDirectory { get; set; }

        public string Options { get; set; }

        public string RemoteMachine { get; set; }

        public Guid LaunchDebugEngineGuid { get; set; }

        public IList<Guid> AdditionalDebugEngines { get; } = new List<Guid>();

        public DebugLaunchOptions LaunchOptions { get; set; }

        public IDictionary<string, string> Environment { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool SendToOutputWindow { get; set; }

        public int ProcessId { get; set; }

        public Guid PortSupplierGuid { get; set; }

        public string PortName { get; set; }

        /// <summary>
        /// The project the target is launched for.
        /// </summary>
        public IVsHierarchy Project { get; set; }
    }

    /// <summary>
    /// Turns a launch profile of the kinds it supports into debug targets.
    /// </summary>
    public interface IDebugProfileLaunchTargetsProvider
    {
        bool SupportsProfile(ILaunchProfile profile);

        Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);

        Task OnBeforeLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);

        Task OnAfterLaunchAsync(DebugLaunchOptions launchOptions, ILaunchProfile profile);
    }
}
