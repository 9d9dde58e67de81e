/*
 * Implements the PHP debug engine and the single program it debugs. A launch runs in this order:
 * LaunchSuspended obtains or starts the BaseProcess and subscribes to its events; ResumeProcess
 * adds a program node and lets the process go on; the IDE's Attach then stores the event callback
 * and sends the events queued before it. Process events become AD7 events through Send, and an
 * AD7Thread wrapper is made for each PhpThread on demand. Exception settings are kept by name and
 * sent to the process once it reports it is loaded. Once the IDE continues from the program
 * destroy event, the engine unregisters and drops its threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace PHP.VisualStudio.Debugger.DebugEngine
{
    /// <summary>
    /// The PHP debug engine the IDE creates for a launch. It is also the one program it debugs: the
    /// launch hands it a <see cref="BaseProcess"/> (by its ProcessGuid from the temporary storage,
    /// or a php executable to start), and the process's events become AD7 events.
    /// </summary>
    [ComVisible(true)]
    [Guid(EngineId)]
    public sealed class AD7Engine : IDebugEngine2, IDebugEngineLaunch2, IDebugProgram2
    {
        /// <summary>
        /// The same GUID string serves as the COM class id and as the engine id returned by
        /// GetEngineId and GetEngineInfo.
        /// </summary>
        public const string EngineId = "A8AAE11E-E621-4E6F-B11C-3C754B988D69";

        public static readonly Guid DebugEngineGuid = new Guid(EngineId);

        /// <summary>
        /// Engines with an attached program, for <see cref="GetPhpDebugSession"/>.
        /// </summary>
        private static readonly List<AD7Engine> s_engines = new List<AD7Engine>();

        private readonly BreakpointManager _breakpointManager;
        /// <summary>
        /// Holds one AD7Thread wrapper per PhpThread; every access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<PhpThread, AD7Thread> _threads = new Dictionary<PhpThread, AD7Thread>();

        /// <summary>
        /// Exception settings by name; the ids stay the same for a name, so removing a setting
        /// finds the DBGp exception breakpoint set for it.
        /// </summary>
        private readonly Dictionary<string, PhpExceptionInfo> _exceptions = new Dictionary<string, PhpExceptionInfo>();

        private BaseProcess _process;
        private IDebugEventCallback2 _callback;

        /// <summary>
        /// Events the process raised before the IDE attached (Xdebug may connect first); Attach
        /// sends them, in order, after the program create event.
        /// </summary>
        private readonly Queue<Action> _unsent = new Queue<Action>();
        /// <summary>
        /// Taken from the IDE's program in Attach and returned by GetProgramId.
        /// </summary>
        private Guid _programId;
        /// <summary>
        /// Decides whether TerminateProcess kills the PHP process or only ends the session.
        /// </summary>
        private bool _terminateOnStop;

        /// <summary>
        /// Set once the process reports it is loaded: its connection to Xdebug is up, so commands
        /// reach it.
        /// </summary>
        private bool _loaded;

        public AD7Engine()
        {
            _breakpointManager = new BreakpointManager(this);
        }

        internal BaseProcess Process => _process;

        /// <summary>
        /// The session of the PHP process with the given system id that an engine debugs, or null.
        /// </summary>
        public static IPhpDebugSession GetPhpDebugSession(int processId)
        {
            // The list is locked because Attach and ContinueFromSynchronousEvent change it. Only
            // processes implementing IPhpDebugSession are considered, and the first one with the
            // system id is returned.
            lock (s_engines)
            {
                return s_engines
                    .Select(engine => engine._process)
                    .OfType<IPhpDebugSession>()
                    .FirstOrDefault(process => ((BaseProcess)process).Id == processId);
            }
        }

        #region Events

        internal void Send(IDebugEvent2 eventObject, Guid iidEvent, IDebugProgram2 program, IDebugThread2 thread)
        {
            // The check and the enqueue share the lock that Attach holds while it sets the
            // callback and flushes. An event is therefore either queued before the flush or sent
            // after it, and is never lost or sent ahead of queued ones.
            lock (_unsent)
            {
                if (_callback == null)
                {
                    // The queued action calls Send again, which then finds the callback set.
                    _unsent.Enqueue(() => Send(eventObject, iidEvent, program, thread));
                    return;
                }
            }
            // The event's own attributes, such as whether it is synchronous or stopping, are read
            // and passed along with it to the callback.
            EngineUtils.CheckOk(eventObject.GetAttributes(out uint attributes));
            EngineUtils.CheckOk(_callback.Event(this, null, program, thread, eventObject, ref iidEvent, attributes));
        }

        internal void Send(IDebugEvent2 eventObject, Guid iidEvent, IDebugThread2 thread)
        {
            // Events sent without an explicit program are sent for this engine, which is the
            // program.
            Send(eventObject, iidEvent, this, thread);
        }

        internal void OnBreakpointError(AD7ErrorBreakpoint errorBreakpoint)
        {
            // Breakpoint errors are sent for the program with no thread.
            Send(new AD7BreakpointErrorEvent(errorBreakpoint), AD7BreakpointErrorEvent.IID, null);
        }

        private AD7Thread GetThread(PhpThread thread)
        {
            lock (_threads)
            {
                // The wrapper is created the first time a thread is seen, so an event for a thread
                // never reported as created still gets an AD7Thread.
                if (!_threads.TryGetValue(thread, out var ad7Thread))
                {
                    ad7Thread = new AD7Thread(this, thread);
                    _threads.Add(thread, ad7Thread);
                }
                return ad7Thread;
            }
        }

        private void Subscribe()
        {
            _process.ThreadCreated += OnThreadCreated;
            _process.ThreadExited += OnThreadExited;
            _process.ProcessLoaded += OnProcessLoaded;
            _process.EntryPointHit += OnEntryPointHit;
            _process.StepComplete += OnStepComplete;
            _process.AsyncBreakComplete += OnAsyncBreakComplete;
            _process.BreakpointHit += OnBreakpointHit;
            _process.BreakpointBindSucceeded += OnBreakpointBindSucceeded;
            _process.BreakpointBindFailed += OnBreakpointBindFailed;
            _process.ExceptionRaised += OnExceptionRaised;
            _process.DebuggerOutput += OnDebuggerOutput;
            _process.ProcessExited += OnProcessExited;
        }

        private void Unsubscribe()
        {
            _process.ThreadCreated -= OnThreadCreated;
            _process.ThreadExited -= OnThreadExited;
            _process.ProcessLoaded -= OnProcessLoaded;
            _process.EntryPointHit -= OnEntryPointHit;
            _process.StepComplete -= OnStepComplete;
            _process.AsyncBreakComplete -= OnAsyncBreakComplete;
            _process.BreakpointHit -= OnBreakpointHit;
            _process.BreakpointBindSucceeded -= OnBreakpointBindSucceeded;
            _process.BreakpointBindFailed -= OnBreakpointBindFailed;
            _process.ExceptionRaised -= OnExceptionRaised;
            _process.DebuggerOutput -= OnDebuggerOutput;
            _process.ProcessExited -= OnProcessExited;
        }

        private void OnThreadCreated(object sender, ThreadEventArgs e)
        {
            Send(new AD7ThreadCreateEvent(), AD7ThreadCreateEvent.IID, GetThread(e.Thread));
        }

        private void OnThreadExited(object sender, ThreadEventArgs e)
        {
            AD7Thread thread;
            lock (_threads)
            {
                // An exit for an unknown thread sends nothing. The wrapper is removed under the
                // lock, but the event is sent outside it.
                if (!_threads.TryGetValue(e.Thread, out thread))
                {
                    return;
                }
                _threads.Remove(e.Thread);
            }
            // The thread destroy event always carries exit code 0.
            Send(new AD7ThreadDestroyEvent(0), AD7ThreadDestroyEvent.IID, thread);
        }

        /// <summary>
        /// Exception settings made before the load go to the process now; the IDE binds its
        /// breakpoints on the load-complete event.
        /// </summary>
        private void OnProcessLoaded(object sender, ThreadEventArgs e)
        {
            lock (_exceptions)
            {
                // The flag is set under the lock SetException also holds. A setting made at the
                // same time is therefore either already in the dictionary for this loop, or sent
                // directly by SetException afterwards.
                _loaded = true;
                foreach (var exceptionInfo in _exceptions.Values)
                {
                    _process.SetExceptionInfo(exceptionInfo);
                }
            }
            // Sent after the stored settings have gone to the process.
            Send(new AD7LoadCompleteEvent(), AD7LoadCompleteEvent.IID, GetThread(e.Thread));
        }

        private void OnEntryPointHit(object sender, ThreadEventArgs e)
        {
            Send(new AD7EntryPointEvent(), AD7EntryPointEvent.IID, GetThread(e.Thread));
        }

        private void OnStepComplete(object sender, ThreadEventArgs e)
        {
            Send(new AD7StepCompleteEvent(), AD7StepCompleteEvent.IID, GetThread(e.Thread));
        }

        private void OnAsyncBreakComplete(object sender, ThreadEventArgs e)
        {
            Send(new AD7AsyncBreakCompleteEvent(), AD7AsyncBreakCompleteEvent.IID, GetThread(e.Thread));
        }

        /// <summary>
        /// A breakpoint with no bound breakpoint (its binding was never reported) still stops, as
        /// a plain break.
        /// </summary>
        private void OnBreakpointHit(object sender, BreakpointHitEventArgs e)
        {
            AD7BoundBreakpoint boundBreakpoint;
            try
            {
                // GetBreakpoint throws KeyNotFoundException for a runtime breakpoint that has no
                // bound breakpoint.
                boundBreakpoint = _breakpointManager.GetBreakpoint(e.Breakpoint);
            }
            catch (KeyNotFoundException)
            {
                // Reported as a completed async break, so the IDE still stops on this thread.
                OnAsyncBreakComplete(sender, new ThreadEventArgs(e.Thread));
                return;
            }
            // The hit event carries exactly one bound breakpoint.
            var boundBreakpoints = new AD7BoundBreakpointsEnum(new IDebugBoundBreakpoint2[] { boundBreakpoint });
            Send(new AD7BreakpointEvent(boundBreakpoints), AD7BreakpointEvent.IID, GetThread(e.Thread));
        }

        private void OnBreakpointBindSucceeded(object sender, BreakpointEventArgs e)
        {
            // Bind results for runtime breakpoints with no pending breakpoint are ignored.
            if (_breakpointManager.TryGetPendingBreakpoint(e.Breakpoint, out var pendingBreakpoint))
            {
                // The pending breakpoint creates its bound breakpoint from the runtime breakpoint,
                // and both are sent in the bound event.
                var boundBreakpoint = pendingBreakpoint.AddBoundBreakpoint(e.Breakpoint);
                Send(new AD7BreakpointBoundEvent(pendingBreakpoint, boundBreakpoint), AD7BreakpointBoundEvent.IID, null);
            }
        }

        private void OnBreakpointBindFailed(object sender, BreakpointEventArgs e)
        {
            if (_breakpointManager.TryGetPendingBreakpoint(e.Breakpoint, out var pendingBreakpoint))
            {
                // An unresolved breakpoint is shown as a general warning with the unresolved text,
                // not as an error.
                pendingBreakpoint.SetError(new AD7ErrorBreakpoint(pendingBreakpoint, ResourceStrings.UnresolvedBreakpoint, enum_BP_ERROR_TYPE.BPET_GENERAL_WARNING), true);
            }
        }

        private void OnExceptionRaised(object sender, ExceptionRaisedEventArgs e)
        {
            Send(new AD7ExceptionEvent(this, e.Exception), AD7ExceptionEvent.IID, GetThread(e.Thread));
        }

        private void OnDebuggerOutput(object sender, OutputEventArgs e)
        {
            // Null or empty output is dropped. Output without a thread is sent with no thread.
            if (!string.IsNullOrEmpty(e.Output))
            {
                Send(new AD7OutputStringEvent(e.Output), AD7OutputStringEvent.IID, e.Thread != null ? GetThread(e.Thread) : null);
            }
        }

        /// <summary>
        /// The exit code is -1 when it could not be read; the IDE gets it as an unsigned value.
        /// </summary>
        private void OnProcessExited(object sender, ProcessExitedEventArgs e)
        {
            // Example: an exit code of -1 becomes 0xFFFFFFFF; unchecked keeps the cast from
            // throwing in a checked context.
            Send(new AD7ProgramDestroyEvent(unchecked((uint)e.ExitCode)), AD7ProgramDestroyEvent.IID, null);
        }

        #endregion

        #region IDebugEngine2 Members

        int IDebugEngine2.Attach(IDebugProgram2[] rgpPrograms, IDebugProgramNode2[] rgpProgramNodes, uint celtPrograms, IDebugEventCallback2 pCallback, enum_ATTACH_REASON dwReason)
        {
            // Only the program node added in ResumeProcess is attached here.
            if (celtPrograms != 1 || _process == null)
            {
                // Exactly one program is accepted, and only after LaunchSuspended has set a
                // process.
                return VSConstants.E_FAIL;
            }

            // The IDE's program id is kept so GetProgramId can return it.
            EngineUtils.CheckOk(rgpPrograms[0].GetProgramId(out _programId));
            lock (s_engines)
            {
                // Registering here makes this session findable through GetPhpDebugSession until
                // the program destroy event is continued.
                s_engines.Add(this);
            }

            lock (_unsent)
            {
                // While this lock is held, Send calls from other threads wait. The order is
                // therefore the two create events, then the queued events in arrival order, then
                // any new ones.
                _callback = pCallback;
                // The engine create event has to come before the program create event, and both
                // before any queued process event.
                Send(new AD7EngineCreateEvent(this), AD7EngineCreateEvent.IID, null);
                Send(new AD7ProgramCreateEvent(), AD7ProgramCreateEvent.IID, null);
                while (_unsent.Count > 0)
                {
                    _unsent.Dequeue()();
                }
            }
            return VSConstants.S_OK;
        }

        int IDebugEngine2.CauseBreak()
        {
            return ((IDebugProgram2)this).CauseBreak();
        }

        /// <summary>
        /// The program is let go once the IDE has seen that it ended.
        /// </summary>
        int IDebugEngine2.ContinueFromSynchronousEvent(IDebugEvent2 pEvent)
        {
            // Cleanup waits until the IDE continues from the destroy event; other events need
            // nothing here.
            if (pEvent is AD7ProgramDestroyEvent)
            {
                lock (s_engines)
                {
                    s_engines.Remove(this);
                }
                // Unsubscribing keeps later process events from reaching an engine whose program
                // is gone.
                Unsubscribe();
                lock (_threads)
                {
                    _threads.Clear();
                }
            }
            return VSConstants.S_OK;
        }

        int IDebugEngine2.CreatePendingBreakpoint(IDebugBreakpointRequest2 pBPRequest, out IDebugPendingBreakpoint2 ppPendingBP)
        {
            // The breakpoint manager owns the pending breakpoints. The bind and hit handlers later
            // use it to map runtime breakpoints back to them.
            _breakpointManager.CreatePendingBreakpoint(pBPRequest, out ppPendingBP);
            return VSConstants.S_OK;
        }

        int IDebugEngine2.DestroyProgram(IDebugProgram2 pProgram)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IDebugEngine2.EnumPrograms(out IEnumDebugPrograms2 ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugEngine2.GetEngineId(out Guid pguidEngine)
        {
            pguidEngine = DebugEngineGuid;
            return VSConstants.S_OK;
        }

        int IDebugEngine2.RemoveAllSetExceptions(ref Guid guidType)
        {
            lock (_exceptions)
            {
                // The keys are copied to a list because SetException writes to the dictionary.
                // Each entry is kept as NoBreak rather than removed, so its id stays and the
                // process is told to stop breaking.
                foreach (var name in _exceptions.Keys.ToList())
                {
                    SetException(name, ExceptionHitTreatment.NoBreak);
                }
            }
            return VSConstants.S_OK;
        }

        int IDebugEngine2.RemoveSetException(EXCEPTION_INFO[] pException)
        {
            lock (_exceptions)
            {
                // Removal is stored as a NoBreak setting under the same name, and it reaches the
                // process too once the process is loaded.
                SetException(pException[0].bstrExceptionName, ExceptionHitTreatment.NoBreak);
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Any stop state (first chance or uncaught) makes the exception stop the script.
        /// </summary>
        int IDebugEngine2.SetException(EXCEPTION_INFO[] pException)
        {
            var stop = enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE | enum_EXCEPTION_STATE.EXCEPTION_STOP_SECOND_CHANCE | enum_EXCEPTION_STATE.EXCEPTION_STOP_USER_UNCAUGHT;
            lock (_exceptions)
            {
                // Example: a state with only EXCEPTION_STOP_SECOND_CHANCE still gives BreakAlways;
                // a state with none of the three bits gives NoBreak.
                SetException(pException[0].bstrExceptionName, (pException[0].dwState & stop) != 0 ? ExceptionHitTreatment.BreakAlways : ExceptionHitTreatment.NoBreak);
            }
            return VSConstants.S_OK;
        }

        private void SetException(string name, ExceptionHitTreatment treatment)
        {
            // A known name keeps its id, and a new name gets Count + 1: with two settings stored,
            // a third name gets id 3. Every caller holds the _exceptions lock.
            long id = _exceptions.TryGetValue(name, out var previous) ? previous.Id : _exceptions.Count + 1;
            var exceptionInfo = new PhpExceptionInfo(id, name, treatment);
            _exceptions[name] = exceptionInfo;
            // Before the load the setting is only stored; OnProcessLoaded later sends all stored
            // settings.
            if (_loaded)
            {
                _process.SetExceptionInfo(exceptionInfo);
            }
        }

        /// <summary>
        /// The engine keeps no locale, registry root or metrics; the calls succeed so that the
        /// IDE goes on with the launch.
        /// </summary>
        int IDebugEngine2.SetLocale(ushort wLangID)
        {
            return VSConstants.S_OK;
        }

        int IDebugEngine2.SetMetric(string pszMetric, object varValue)
        {
            return VSConstants.S_OK;
        }

        int IDebugEngine2.SetRegistryRoot(string pszRegistryRoot)
        {
            return VSConstants.S_OK;
        }

        #endregion

        #region IDebugEngineLaunch2 Members

        /// <summary>
        /// The executable is either the ProcessGuid of a process waiting in the temporary storage
        /// (ATTACH_RUNNING), or a php executable that is started here with the arguments, the
        /// environment and the INTERPRETER_OPTIONS and CREATE_NO_WINDOW options.
        /// </summary>
        int IDebugEngineLaunch2.LaunchSuspended(string pszServer, IDebugPort2 pPort, string pszExe, string pszArgs, string pszDir, string bstrEnv, string pszOptions, enum_LAUNCH_FLAGS dwLaunchFlags, uint hStdInput, uint hStdOutput, uint hStdError, IDebugEventCallback2 pCallback, out IDebugProcess2 ppProcess)
        {
            ppProcess = null;
            // Option names are compared without case.
            var options = ParseOptions(pszOptions);
            // This value counts only for the stored process; the start branch below always sets it
            // to true.
            _terminateOnStop = IsOptionSet(options, "TERMINATE_ON_STOP");

            // An executable that parses as a GUID names a process waiting in temporary storage;
            // anything else is taken as the php executable path.
            if (Guid.TryParse(pszExe, out var processGuid))
            {
                _process = TemporaryProcessStorage.Return(processGuid);
                // No process stored under that GUID fails the launch with E_INVALIDARG.
                if (_process == null)
                {
                    return VSConstants.E_INVALIDARG;
                }
                Subscribe();
            }
            else
            {
                options.TryGetValue("INTERPRETER_OPTIONS", out var interpreterOptions);
                // CREATE_NO_WINDOW defaults to on. A missing option gives true, and a present one
                // is true only for "True", so CREATE_NO_WINDOW=False shows a window.
                bool createNoWindow = !options.ContainsKey("CREATE_NO_WINDOW") || IsOptionSet(options, "CREATE_NO_WINDOW");
                var process = new PhpProcess(pszExe, pszArgs, pszDir, bstrEnv, interpreterOptions ?? string.Empty,
                    options: createNoWindow ? PhpDebugOptions.CreateNoWindow : PhpDebugOptions.None);
                _process = process;
                // Subscribing before Start means no event of the new process is missed.
                Subscribe();
                // The reader starts when Xdebug connects (Connected).
                process.Start(startListening: false);
                // A process started here is always killed when the session stops.
                _terminateOnStop = true;
            }

            // When WaitForAttach reports false, the launch fails before any IDE process is looked
            // up.
            if (!_process.WaitForAttach())
            {
                return VSConstants.E_FAIL;
            }

            var processId = new AD_PROCESS_ID
            {
                ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM,
                dwProcessId = (uint)_process.Id,
            };
            // The IDE process is looked up on the port by the PHP process's system id.
            return pPort.GetProcess(processId, out ppProcess);
        }

        /// <summary>
        /// Options are "NAME=value" pairs separated by ';'; a ';' inside a value is doubled.
        /// "A=1;B=x;;y" gives A="1" and B="x;y".
        /// </summary>
        internal static Dictionary<string, string> ParseOptions(string options)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(options))
            {
                return result;
            }

            var entry = new System.Text.StringBuilder();
            // The loop runs one step past the end, so the last entry is stored at i == Length even
            // without a trailing ';'.
            for (int i = 0; i <= options.Length; i++)
            {
                // A doubled ';' appends one literal ';', and the increment skips the second one.
                if (i < options.Length && options[i] == ';' && i + 1 < options.Length && options[i + 1] == ';')
                {
                    entry.Append(';');
                    i++;
                }
                else if (i == options.Length || options[i] == ';')
                {
                    var text = entry.ToString();
                    int eq = text.IndexOf('=');
                    // eq > 0 needs a non-empty name: for "=x", eq is 0, so the entry becomes a
                    // flag named "=x".
                    if (eq > 0)
                    {
                        // The name is trimmed but the value is kept as written; a later entry with
                        // the same name overwrites an earlier one.
                        result[text.Substring(0, eq).Trim()] = text.Substring(eq + 1);
                    }
                    else if (text.Trim().Length != 0)
                    {
                        // An entry without '=' becomes a flag with an empty value; blank entries
                        // such as " " are skipped.
                        result[text.Trim()] = string.Empty;
                    }
                    entry.Clear();
                }
                else
                {
                    entry.Append(options[i]);
                }
            }
            return result;
        }

        private static bool IsOptionSet(Dictionary<string, string> options, string name)
        {
            // Only the value "True", ignoring case and surrounding spaces, counts as set; "1" or
            // "yes" do not.
            return options.TryGetValue(name, out var value) && string.Equals(value?.Trim(), "True", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the program node to the port, upon which the IDE attaches this engine to it
        /// (<see cref="IDebugEngine2.Attach"/>); then the process goes on.
        /// </summary>
        int IDebugEngineLaunch2.ResumeProcess(IDebugProcess2 pProcess)
        {
            if (_process == null)
            {
                return VSConstants.E_UNEXPECTED;
            }

            EngineUtils.CheckOk(pProcess.GetPort(out IDebugPort2 port));
            // Only a default port can give the notify object used to add the program node.
            if (!(port is IDebugDefaultPort2 defaultPort))
            {
                return VSConstants.E_FAIL;
            }
            EngineUtils.CheckOk(defaultPort.GetPortNotify(out IDebugPortNotify2 portNotify));
            // The node carries the system id of the PHP process.
            EngineUtils.CheckOk(portNotify.AddProgramNode(new AD7ProgramNode(_process.Id)));

            // The process goes on only after the program node has been added.
            _process.ResumeFromLaunch();
            return VSConstants.S_OK;
        }

        int IDebugEngineLaunch2.CanTerminateProcess(IDebugProcess2 pProcess)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The PHP process itself is killed only for TERMINATE_ON_STOP (always for a php
        /// executable started here); otherwise only the debug session ends.
        /// </summary>
        int IDebugEngineLaunch2.TerminateProcess(IDebugProcess2 pProcess)
        {
            // With no process yet, nothing happens and S_OK is still returned.
            _process?.Terminate(_terminateOnStop);
            return VSConstants.S_OK;
        }

        #endregion

        #region IDebugProgram2 Members

        int IDebugProgram2.Attach(IDebugEventCallback2 pCallback)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgram2.CanDetach()
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// A process that cannot break on request (the pool process) reports E_NOTIMPL.
        /// </summary>
        int IDebugProgram2.CauseBreak()
        {
            try
            {
                _process.Break();
            }
            catch (NotSupportedException)
            {
                return VSConstants.E_NOTIMPL;
            }
            return VSConstants.S_OK;
        }

        int IDebugProgram2.Continue(IDebugThread2 pThread)
        {
            ((AD7Thread)pThread).GetDebuggedThread().Resume();
            return VSConstants.S_OK;
        }

        int IDebugProgram2.Detach()
        {
            _process.Detach();
            return VSConstants.S_OK;
        }

        int IDebugProgram2.EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgram2.EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety)
        {
            ppEnum = null;
            ppSafety = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgram2.EnumModules(out IEnumDebugModules2 ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgram2.EnumThreads(out IEnumDebugThreads2 ppEnum)
        {
            lock (_threads)
            {
                // The enumeration is a snapshot taken under the lock, so later thread changes do
                // not affect it.
                ppEnum = new AD7ThreadEnum(_threads.Values.ToArray());
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Resumes every thread the program has.
        /// </summary>
        int IDebugProgram2.Execute()
        {
            AD7Thread[] threads;
            lock (_threads)
            {
                // The threads are copied under the lock and resumed outside it, so resuming never
                // runs while the thread lock is held.
                threads = _threads.Values.ToArray();
            }
            foreach (var thread in threads)
            {
                thread.GetDebuggedThread().Resume();
            }
            return VSConstants.S_OK;
        }

        int IDebugProgram2.GetDebugProperty(out IDebugProperty2 ppProperty)
        {
            ppProperty = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgram2.GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream)
        {
            ppDisassemblyStream = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgram2.GetENCUpdate(out object ppUpdate)
        {
            ppUpdate = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgram2.GetEngineInfo(out string pbstrEngine, out Guid pguidEngine)
        {
            pbstrEngine = AD7ProgramNode.EngineName;
            pguidEngine = DebugEngineGuid;
            return VSConstants.S_OK;
        }

        int IDebugProgram2.GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
        {
            ppMemoryBytes = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgram2.GetName(out string pbstrName)
        {
            // Null until a process has been set.
            pbstrName = _process?.Title;
            return VSConstants.S_OK;
        }

        int IDebugProgram2.GetProcess(out IDebugProcess2 ppProcess)
        {
            ppProcess = null;
            return VSConstants.E_NOTIMPL;
        }

        int IDebugProgram2.GetProgramId(out Guid pguidProgramId)
        {
            pguidProgramId = _programId;
            return VSConstants.S_OK;
        }

        int IDebugProgram2.Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step)
        {
            var thread = ((AD7Thread)pThread).GetDebuggedThread();
            // Each step kind maps to one PhpThread call, whatever the step unit; any other kind
            // returns E_NOTIMPL.
            switch (sk)
            {
                case enum_STEPKIND.STEP_INTO: thread.StepInto(); break;
                case enum_STEPKIND.STEP_OVER: thread.StepOver(); break;
                case enum_STEPKIND.STEP_OUT: thread.StepOut(); break;
                default: return VSConstants.E_NOTIMPL;
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The process ends through <see cref="IDebugEngineLaunch2.TerminateProcess"/>.
        /// </summary>
        int IDebugProgram2.Terminate()
        {
            return VSConstants.S_OK;
        }

        int IDebugProgram2.WriteDump(enum_DUMPTYPE DUMPTYPE, string pszDumpUrl)
        {
            return VSConstants.E_NOTIMPL;
        }

        #endregion
    }
}
