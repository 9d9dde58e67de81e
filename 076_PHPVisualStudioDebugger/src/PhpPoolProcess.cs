/*
 * Stands in for a PHP pool process: it attaches to a process by id, waits for Xdebug connections,
 * and for each connection launches a separate debug target through the Visual Studio debugger,
 * then hands that target the socket. The constructor attaches and records its settings, optionally
 * registers with DebugConnectionListener, and adds itself to TemporaryProcessStorage. Connected
 * queues the rest of the work on the main thread. That work resolves the directory mapping,
 * attaches with TryRemoteAttach or TryAttach, waits for _loadComplete, launches the engine and
 * forwards the connection. SendResumeThread sets _loadComplete. Unregister runs on process exit
 * and undoes both registrations; the finalizer does the same if Unregister never ran. Most
 * protocol members do nothing here.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using PHP.Debugger;
using PHP.Debugger.Protocols;
using PHP.Project;
using PHP.VisualStudio.Debugger.DebugEngine;

using Thread = System.Threading.Thread;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// The on/off semantics for Terminate Process are as follows:
    /// 1) When debugging a launch initiated process, [Terminate Process] gets on value from the portport's times
    ///    out debug shutdown and terminates the process.
    /// 2) When debugging either an attach initiated or (defacto) attach initiated process, the process is left running.
    ///
    /// Also, when debugging a launched process:
    /// 1) If the user attaches a second debugger, [Terminate Process] gets off semantics.
    /// 2) If the user has detached other debuggers, [Terminate Process] remains TRUE until the last debugger is detached.
    /// Obviously, the clear way to implement this is to reference-count the current debuggers in terms of attached/detached
    /// and turn [Terminate Process] on while the count >0.
    /// </summary>
    internal class PhpPoolProcess : BaseProcess
    {
        #region Private Members

        /// <summary>
        /// Created in Initialize with thread id 1; it is the only thread this process reports.
        /// </summary>
        private PhpThread _mainThread;

        /// <summary>
        /// Decides whether the constructor registers with DebugConnectionListener, and is passed
        /// back to UnregisterProcess when the registration is undone.
        /// </summary>
        private readonly bool _isListening;
        private readonly IDirectoryMapProvider _mapProvider;
        private readonly string _ideKey;

        //holder events till the process is fully loaded.
        private readonly ManualResetEvent _loadComplete = new ManualResetEvent(false);
        /// <summary>
        /// Cancelled by Unregister. Connected checks its token when the queued work starts, so a
        /// connection that arrives after unregistration is closed instead of attached.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// When true, every launched debug target gets TERMINATE_ON_STOP=True added to its options.
        /// </summary>
        private readonly bool _killChildProcessesOnStop;

        /// <summary>
        /// Stays null until the provider returns a non-null mapping. A null result or an exception
        /// leaves it null, so the provider is asked again on the next call.
        /// </summary>
        private IReadOnlyList<DirectoryMap> _dirMappingCache = null;
        #endregion

        public override bool IsRemote => false;

        #region Constructors

        public PhpPoolProcess(int pid, string ideKey, IDirectoryMapProvider mapProvider, bool listen = false, bool killChildProcessesOnStop = false)
        {
            // The exit handler is subscribed before Attach runs. Process exit always leads to
            // Unregister.
            ProcessExited += OnProcessExited;

            Attach(pid);

            // The IDE key is returned by GetIdeKey and passed to every attach attempt in
            // Connected.
            _ideKey = ideKey;
            _isListening = listen;
            _mapProvider = mapProvider;
            _killChildProcessesOnStop = killChildProcessesOnStop;

            if (_isListening)
                ListenForConnection();

            // Matched by TemporaryProcessStorage.Return(ProcessGuid) in Unregister, or in the
            // finalizer.
            TemporaryProcessStorage.Add(this);
        }

        ~PhpPoolProcess()
        {
            // The finalizer only runs when Unregister has not called GC.SuppressFinalize. It
            // repeats the same two unregistrations.
            TemporaryProcessStorage.Return(ProcessGuid);
            DebugConnectionListener.UnregisterProcess(this, _isListening);
        }

        #endregion

        #region Private Methods

        private void ListenForConnection()
        {
            DebugConnectionListener.RegisterProcess(this);
        }

        private void Initialize()
        {
            // Raises the thread-created event and then the process-loaded event with the same
            // arguments. It is reached through ResumeFromLaunch.
            _mainThread = new PhpThread(this, 1, false);

            var args = new ThreadEventArgs(_mainThread);

            OnThreadCreated(args);
            OnProcessLoaded(args);
        }

        #endregion

        #region IProcess

        public override bool CanBeRemoved()
        {
            // The pool process is never reported as removable.
            return false;
        }
        #endregion
        public override string GetIdeKey() => _ideKey;
        #region IBaseProcess

        public override bool Connected(int pid, string fileUri, Version phpVersion, System.Net.Sockets.Socket socket)
        {
            // Returns true at once; attaching and launching happen later in the queued async work.
            // If this object is not yet attached, it attaches to the parent process of the
            // connecting pid.
            base.Connected(pid, fileUri, phpVersion, socket);

            if (!IsAttached)
            {
                int processId = UtilsWin32.GetParentProcessPid(pid);
                Attach(processId);
            }
            // The token is captured before queuing, so a cancellation from Unregister is seen when
            // the lambda begins on the main thread.
            CancellationToken token = _cts.Token;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                // Still null when the cancellation check runs, so an early cleanup only
                // disconnects the socket.
                BaseProcess process = null;
                bool exceptionCatched = false;
                if (token.IsCancellationRequested)
                {
                    SafeCleanup(socket, process);
                    return;
                }
                try
                {
                    IReadOnlyList<DirectoryMap> mapping = GetDirectoryMapping(fileUri);
                    ConnErrorMessages attrResult;
                    // connections other than local admin will fail to attach through the OLE service
                    // and have to be done via the network, it's fast for localhost title still take a second or so.
                    if (!Utils.IsLocalConnection(socket) || !Utils.ArePermissionsElevated || !Utils.IsPhpProcessRunning(pid))
                    {
                        // The remote path is taken if the socket is not local, if permissions are
                        // not elevated, or if no PHP process with this pid is running.
                        // TryRemoteAttach can change pid through ref, and the changed value is
                        // later passed to process.Connected. The thread then pauses 100 ms.
                        attrResult = TryRemoteAttach(mapping, ref pid, GetIdeKey(), phpVersion, out process);
                        Thread.Sleep(100);
                    }
                    else
                    {
                        attrResult = TryAttach(mapping, pid, GetIdeKey(), phpVersion, out process);
                    }
                    
                    // Only a successful attach goes on to waiting and launching.
                    if (attrResult == ConnErrorMessages.None)
                    {
                        // Waits up to 5000 ms on a pool thread, so the main thread is not blocked.
                        // The WaitOne result is not checked, so a timeout still goes on to launch.
                        // _loadComplete is never reset: once it is set, later waits return at
                        // once.
                        await System.Threading.Tasks.Task.Run(() => _loadComplete.WaitOne(5000));
                        // Returns to the main thread before LaunchProcessDebug, which reads the
                        // debugger service through Package.GetGlobalService.
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        if (LaunchProcessDebug(process, _killChildProcessesOnStop))
                        {
                            // The newly attached process receives the same socket, file URI and
                            // PHP version, plus the pid as possibly updated by TryRemoteAttach.
                            process.Connected(pid, fileUri, phpVersion, socket);
                        }
                        else
                        {
                            SafeCleanup(socket, process);
                            Utils.NotifyUser("Failed to launch PHP Debug engine.");
                        }
                    }
                }
                catch (Exception e)
                {
                    exceptionCatched= true;
                    Utils.NotifyUser("Failed to launch PHP Debug engine. " + e.Message);
                }
                
                // After an exception, cleanup disconnects the socket and closes whichever process
                // had been attached before the failure.
                if (exceptionCatched)
                {
                    SafeCleanup(socket, process);
                }

            });
            return true;
        }

        /// <summary>
        /// Disconnects the socket only if it is still connected, and closes the process only if it
        /// is non-null. Any exception is swallowed, so cleanup cannot fault the async work that
        /// calls it.
        /// </summary>
        private static void SafeCleanup(System.Net.Sockets.Socket socket, BaseProcess process)
        {
            try
            {
                if (socket != null && socket.Connected)
                    socket.Disconnect(false);

                process?.Close();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// The first non-null mapping is cached for the lifetime of this object whatever fileUri
        /// later calls pass. A list that ends up empty after filtering is cached too, so the
        /// provider is not asked again.
        /// </summary>
        public IReadOnlyList<DirectoryMap> GetDirectoryMapping(string fileUri)
        {
            if (_dirMappingCache != null)
                return _dirMappingCache;

            try
            {
                IReadOnlyList<DirectoryMap> mapping = _mapProvider.GetMapping(fileUri);
                if (mapping != null)
                {
                    List<DirectoryMap> mappedList = new List<DirectoryMap>(mapping.Count);
                    foreach (DirectoryMap dir in mapping)
                    {
                        // Ignore identity map.
                        if (dir.IsUninitialized || CommonUtils.IsSamePath(dir.LocalPath, dir.RemotePath))
                        {
                            continue;
                        }

                        DirectoryMap mappedItem = new DirectoryMap(dir.LocalPath,
                            XDebug.Utils.DecodeUri(dir.RemotePath));
                        mappedList.Add(mappedItem);
                        Utils.NotifyUser("Mapping dir '" + mappedItem.LocalPath + "' to '" + mappedItem.RemotePath + "'");
                    }

                    _dirMappingCache = mappedList;
                }
                else
                {
                    Utils.NotifyUser("There wasn't established any directory mapping. Debugging most likely won't work correctly.");
                }

            }
            catch (Exception e)
            {
                Utils.NotifyUser("There wasn't established any directory mapping. " + e.Message);
            }
           
            return _dirMappingCache;
        }

        //Example with all parameters: HOST_PROCESS=True;ATTACH_RUNNING=True;HOST=1;FILE=0;PORT=21634
        private static bool LaunchProcessDebug(BaseProcess process, bool killProcessOnStop)
        {
            // Builds a single VsDebugTargetInfo2 in CoTaskMem for the AD7 engine. bstrExe carries
            // the process's ProcessGuid as a string, and the options ask to attach to a running
            // process. Example: with killProcessOnStop the options become
            // "HOST_PROCESS=False;ATTACH_RUNNING=True;TERMINATE_ON_STOP=True".
            VsDebugTargetInfo2 debugInfo = new VsDebugTargetInfo2();

            var pDebugInfoObjs = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf(typeof(VsDebugTargetInfo2)));
            try
            {
                debugInfo.guidLaunchDebugEngine = AD7Engine.DebugEngineGuid;
                debugInfo.dwDebugEngineCount = 1;
                debugInfo.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_LaunchByWebServer; // Type of operation
                debugInfo.bstrExe = process.ProcessGuid.ToString(); // The first setting
                debugInfo.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(VsDebugTargetInfo));
                debugInfo.bstrCurDir = ""; // Current directory
                debugInfo.LaunchFlags = 64;
                debugInfo.bstrOptions = "HOST_PROCESS=False;ATTACH_RUNNING=True"; // The second setting
                if (killProcessOnStop)
                    debugInfo.bstrOptions += ";TERMINATE_ON_STOP=True";

                // The engine list holds exactly one Guid, matching dwDebugEngineCount = 1.
                debugInfo.pDebugEngines = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Guid)));
                System.Runtime.InteropServices.Marshal.StructureToPtr(AD7Engine.DebugEngineGuid, debugInfo.pDebugEngines, false);

                System.Runtime.InteropServices.Marshal.StructureToPtr(debugInfo, pDebugInfoObjs, false);
                // ThrowOnFailure turns a failing HRESULT into an exception, so the return below is
                // reached only after a successful launch call.
                ErrorHandler.ThrowOnFailure(((IVsDebugger2)Package.GetGlobalService(typeof(IVsDebugger))).LaunchDebugTargets2(1, pDebugInfoObjs));
            }
            finally
            {
                if (pDebugInfoObjs != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pDebugInfoObjs);
                }
            }

            return true;
        }
        #endregion

        #region IProtocol

        public override void Break()
        {
            // Breaking into a pool process is not supported; callers get NotSupportedException.
            throw new NotSupportedException();
        }

        public override void Close()
        {
        }

        public override void Detach()
        {
            // Detach goes through Terminate(false), so the OS process keeps running.
            Terminate(false);
        }

        public override void SetExceptionInfo(PhpExceptionInfo breakOn)
        {
        }

        public override void SetDefaultExceptionTreatment(ExceptionHitTreatment treatment)
        {
        }

        public override void ResumeFromLaunch()
        {
            Initialize();
        }

        public override void Resume()
        {
        }

        public override void Terminate(bool killProcess)
        {
            // Does nothing once the process has exited. Otherwise it either kills the process or
            // runs the exit handling directly while leaving the process alive.
            if (HasExited)
                return;

            if (killProcess)
                Process.Kill();
            else
                _process_Exited(this, EventArgs.Empty); //bypassing the termination because the process should remain running
        }

        internal override void Unregister()
        {
            // Cancelling first makes any queued Connected work close its socket instead of
            // attaching. Because the same cleanup is done here, finalization is suppressed.
            _cts.Cancel();
            
            TemporaryProcessStorage.Return(ProcessGuid);
            DebugConnectionListener.UnregisterProcess(this, _isListening);

            GC.SuppressFinalize(this); //no need to finalize
        }

        internal override void SendStepOut(int identity)
        {
        }

        internal override void SendStepOver(int identity)
        {
        }

        internal override void SendStepInto(int identity)
        {
        }

        internal override void SendResumeThread(int threadId)
        {
            // Only releases the wait in Connected; threadId is not used.
            _loadComplete.Set();
        }

        internal override void ResetBreakpoint(PhpBreakpoint breakpoint)
        {
        }

        internal override void SetPassCount(PhpBreakpoint breakpoint, PhpBreakpointPassCountKind kind, uint passCount)
        {
        }

        internal override uint GetHitCount(PhpBreakpoint breakpoint)
        {
            // Hit counts are not tracked for a pool process; always 0.
            return 0;
        }

        internal override void SetHitCount(PhpBreakpoint breakpoint, uint hitCount)
        {
        }

        internal override void GetBreakpoint(PhpBreakpoint breakpoint, Action<PhpBreakpointInfo> completion)
        {
        }

        internal override void BindBreakpoint(PhpBreakpoint phpBreakpoint)
        {
            
        }

        internal override void DisableBreakPoint(PhpBreakpoint phpBreakpoint)
        {
            
        }

        private void OnProcessExited(object sender, ProcessExitedEventArgs e)
        {
            // Process exit leads straight to Unregister.
            Unregister();
        }

        internal override void EnableBreakPoint(PhpBreakpoint phpBreakpoint)
        {
        }

        internal override void RemoveBreakpoint(PhpBreakpoint unboundBreakpoint)
        {
        }

        #endregion
    }
}
