/*
 * Turns the launch settings a derived class returns into native VsDebugTargetInfo4 structures and
 * passes them all to the shell debugger in one call. Each structure may own an unmanaged block of
 * engine GUIDs, and LaunchAsync frees these in a finally block. Derived classes supply
 * QueryDebugTargetsAsync and may replace LaunchAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    /// <summary>
    /// Launches the debug targets that a derived launcher queries, through the IDE's debugger.
    /// </summary>
    public abstract class DebugLauncherBase
    {
        /// <summary>
        /// Used on the main thread to get the shell debugger.
        /// </summary>
        protected readonly IServiceProvider _serviceProvider;

        protected DebugLauncherBase(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public abstract Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions);

        /// <summary>
        /// Queries the targets and starts them all at once on the main thread; no target, no launch.
        /// </summary>
        public virtual async Task LaunchAsync(DebugLaunchOptions launchOptions)
        {
            // The query runs on the caller's thread; only the debugger call moves to the main
            // thread.
            var targets = await QueryDebugTargetsAsync(launchOptions);
            if (targets.Count == 0)
                return;

            // The structures are built before the thread switch, and every structure built here is
            // freed in the finally block below.
            var nativeTargets = targets.Select(GetDebuggerStruct4).ToArray();
            try
            {
                // The shell debugger is a COM service that is called from the UI thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                var debugger = (IVsDebugger4)_serviceProvider.GetService(typeof(SVsShellDebugger));
                var results = new VsDebugTargetProcessInfo[nativeTargets.Length];
                // All targets go in one call, so they start together and not one after another.
                debugger.LaunchDebugTargets4((uint)nativeTargets.Length, nativeTargets, results);
            }
            finally
            {
                // This runs even when the switch or the launch throws, so the engine blocks are
                // released either way.
                foreach (var target in nativeTargets)
                {
                    FreeDebuggerStruct(target);
                }
            }
        }

        /// <summary>
        /// The native launch structure of a target. The engine list is allocated here and must be
        /// released with <see cref="FreeDebuggerStruct"/>.
        /// </summary>
        protected static VsDebugTargetInfo4 GetDebuggerStruct4(IDebugLaunchSettings info)
        {
            var debugInfo = new VsDebugTargetInfo4
            {
                dlo = (uint)info.LaunchOperation,
                LaunchFlags = (uint)info.LaunchOptions,
                bstrExe = info.Executable,
                bstrArg = info.Arguments,
                bstrCurDir = info.CurrentDirectory,
                bstrOptions = info.Options,
                bstrRemoteMachine = info.RemoteMachine,
                guidLaunchDebugEngine = info.LaunchDebugEngineGuid,
                dwProcessId = (uint)info.ProcessId,
                guidPortSupplier = info.PortSupplierGuid,
                bstrPortName = info.PortName,
                fSendToOutputWindow = info.SendToOutputWindow,
            };

            // The environment block is NUL-separated name=value pairs ending in a double NUL.
            if (info.Environment != null && info.Environment.Count > 0)
            {
                // For example, {A=1, B=2} gives "A=1\0B=2\0\0". With no variables, bstrEnv stays
                // null.
                debugInfo.bstrEnv = string.Join("\0", info.Environment.Select(p => p.Key + "=" + p.Value)) + "\0\0";
            }

            // The launch engine comes first unless it is Guid.Empty, followed by additional
            // engines not already listed. For example, launch X with additional [X, Y] gives [X,
            // Y].
            var engines = new List<Guid>();
            if (info.LaunchDebugEngineGuid != Guid.Empty)
                engines.Add(info.LaunchDebugEngineGuid);
            if (info.AdditionalDebugEngines != null)
                engines.AddRange(info.AdditionalDebugEngines.Where(g => !engines.Contains(g)));

            if (engines.Count > 0)
            {
                // GUIDs are packed back to back. For two engines the block is 2 × 16 = 32 bytes,
                // with the second GUID at offset 16.
                var size = Marshal.SizeOf(typeof(Guid));
                debugInfo.pDebugEngines = Marshal.AllocCoTaskMem(size * engines.Count);
                for (int i = 0; i < engines.Count; i++)
                {
                    // fDeleteOld is false because the memory is freshly allocated and holds
                    // nothing to release.
                    Marshal.StructureToPtr(engines[i], debugInfo.pDebugEngines + i * size, false);
                }
                // With no engines, the pointer stays null and the count stays 0.
                debugInfo.dwDebugEngineCount = (uint)engines.Count;
            }

            return debugInfo;
        }

        protected static void FreeDebuggerStruct(VsDebugTargetInfo4 info)
        {
            // The structure arrives as a copy, but the pointer is the same, so freeing it here
            // releases the block allocated in GetDebuggerStruct4.
            if (info.pDebugEngines != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(info.pDebugEngines);
            }
        }
    }
}
