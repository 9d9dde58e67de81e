/*
 * Runs an Xdebug debugging session for one PHP process, which is either launched by the launch
 * constructor or attached by pid, and stays registered with DebugConnectionListener until the
 * engine connects. Connected stores the socket, re-sends the exception breakpoints, starts a
 * reader thread, negotiates features and raises the thread-created and process-loaded events.
 * Every command is sent under _socketLock with a transaction id from an increasing counter. An
 * asynchronous request first takes a callback id from _ids, stores its completion in a pending
 * dictionary and puts the id after a '-' in the transaction id; DebugEventHandler later routes the
 * response, and TryGetEmbededId recovers the id so the completion can run. Stack, hit-count,
 * condition and object-id lookups made while the engine is stopped block by pumping
 * PeekDebugEventHandler until their own callback has fired.
 */
using PHP.Project;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PHP.VisualStudio.Debugger.XDebug;
using System.IO;
using System.Xml;
using PHP.Utils;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Represents a PHP process being debugged.
    /// </summary>
    internal class PhpProcess : BaseProcess, IPhpDebugSession
    {
        #region Public API

        /// <summary>
        /// Set by HandleThreadCreate when the engine connects; stays null until Connected has run,
        /// and is the only thread this class creates.
        /// </summary>
        public PhpThread MainThread => _thread;

        /// <summary>
        /// Only the attach constructor sets this. A process started by the launch constructor keeps
        /// the default false, so DecideEncodingSettings and Close skip their remote-only branches
        /// for it.
        /// </summary>
        public override bool IsRemote => _isRemote;

        /// <summary>
        /// The private constructor registers these error kinds in _breakOn with BreakAlways and ids
        /// 10000, 10001 and 10002, in this order. extractPhpExceptionFromMsg marks an exception as
        /// UserUnhandled when its type name is in this list.
        /// </summary>
        public static readonly string[] UserUhandledErrors = {
            "Fatal error",
            "Parse error",
            "Unknown error"
        };

        /// <summary>
        /// UpdateThreadFramesInfo assigns this together with _thread.Frames at every break.
        /// HandleStepDone compares frame counts against it before it looks for a function
        /// breakpoint on the top frame.
        /// </summary>
        public IReadOnlyList<PhpStackFrame> PreviousStackFrames { get; private set; }

        /// <summary>
        /// Encoding.Default unless a remote connection estimated another encoding from the file
        /// URI; BindBreakpoint passes it to SetBreakpointCmd to encode file names.
        /// </summary>
        public Encoding FileNameEncoding => _fileNameEncoding;

        /// <summary>
        /// Starts at DefaultPageSize and is replaced by the engine's max_children value once the
        /// feature_get sent by InitializeConstants is answered.
        /// </summary>
        internal int PageSize => _pageSize;

        public override string Title => $"php {_phpVersion}";

        #endregion

        #region Private Fields

        /// <summary>
        /// Base for the ids of the built-in error kinds, so the first entry of UserUhandledErrors
        /// gets 10000.
        /// </summary>
        private const int DefaultExceptionId = 10000;

        private const int DefaultPageSize = 32;

        /// <summary>
        /// Sentinel for "no engine id yet". _boundBreakpointIds holds it while a reset is in
        /// flight, and _exceptionBrekpointIds holds it until the breakpoint_set response arrives;
        /// IsBreakpointBound and SendRemoveExceptionInfo both treat it as not bound.
        /// </summary>
        private const int BreakpointResetPending = -1;

        private const bool ControlledEvaluationEnabled = true;

        private PhpThread _thread;

        /// <summary>
        /// Maps the id of our breakpoint to the id the engine assigned to it. HandleBreakPointSet
        /// fills it and HandleBreakpointRemoved removes entries; a breakpoint counts as bound only
        /// while its value is a real engine id.
        /// </summary>
        private readonly ConcurrentDictionary<long, long> _boundBreakpointIds = new ConcurrentDictionary<long, long>();

        /// <summary>
        /// Maps PhpExceptionInfo.Id to the engine breakpoint id. It is locked on itself because
        /// request methods write it on the caller's thread while the exception handlers write it on
        /// the reader thread.
        /// </summary>
        private readonly Dictionary<long, long> _exceptionBrekpointIds = new Dictionary<long, long>();

        /// <summary>
        /// Pairs of local and remote directories that MapFile rewrites paths with; null means paths
        /// are passed through unchanged.
        /// </summary>
        private readonly IReadOnlyList<DirectoryMap> _dirMapping;

        private Encoding _fileNameEncoding = Encoding.Default;

        /// <summary>
        /// While true, the next SendResumeThread sends step_into instead of run, so the script
        /// halts at its first statement and the stop can be reported as the entry point.
        /// </summary>
        private bool _handleEntryPoint = true;

        /// <summary>
        /// While true, the next step completion is reported through OnEntryPoint instead of
        /// OnStepComplete. HandleStepDone clears it early when the first stop lands on an enabled
        /// breakpoint.
        /// </summary>
        private bool _handleEntryPointHit = true;

        /// <summary>
        /// Null until Connected stores it and set back to null by DisconnectAndExit. Readers copy
        /// it to a local variable before the null and Connected checks, because another thread may
        /// clear it.
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// Hands out the callback ids that go into transaction ids. Each Handle method frees its id
        /// once it has removed the pending entry.
        /// </summary>
        private readonly IdDispenser _ids = new IdDispenser();

        private readonly AutoResetEvent _getStackEvent = new AutoResetEvent(false);

        /// <summary>
        /// These pending maps are keyed by the callback id from _ids, and each one is locked on
        /// itself. A request method adds its entry before it sends the command, and the matching
        /// Handle method on the reader thread removes the entry, frees the id and calls the
        /// completion.
        /// </summary>
        private readonly Dictionary<int, FrameInfo> _pendingFramesEnum = new Dictionary<int, FrameInfo>();

        private readonly Dictionary<int, PropertyInfo> _pendingPropertiesEnum = new Dictionary<int, PropertyInfo>();

        private readonly Dictionary<int, CompletionInfo> _pendingEvaluations = new Dictionary<int, CompletionInfo>();

        private readonly Dictionary<int, PropertyGetInfo> _pendingGetProperty = new Dictionary<int, PropertyGetInfo>();

        private readonly Dictionary<int, PropertyGetValueInfo> _pendingGetValueProperty = new Dictionary<int, PropertyGetValueInfo>();

        private readonly Dictionary<int, PropertySetInfo> _pendingSetProperty = new Dictionary<int, PropertySetInfo>();

        private readonly Dictionary<int, BreakpointGetInfo> _pendingGetBreakpoint = new Dictionary<int, BreakpointGetInfo>();

        /// <summary>
        /// Holds the ids of breakpoints for which the bind-succeeded event was already raised, so
        /// OnBreakpointResolved raises it at most once per breakpoint, even though it is reached
        /// from several handlers.
        /// </summary>
        private readonly Dictionary<long, bool> _breakpointBound = new Dictionary<long, bool>();

        /// <summary>
        /// Passed to DebugConnectionListener.UnregisterProcess when this process is unregistered,
        /// both in Unregister and in the finalizer.
        /// </summary>
        private readonly bool _isListening;

        /// <summary>
        /// Serializes writes to the socket. Most senders also call GetAndIncTransactionId inside
        /// this lock, so transaction numbers follow the order in which commands are written.
        /// </summary>
        private readonly object _socketLock = new object();

        /// <summary>
        /// Set by HandleException when execution stopped on an exception that should break, and
        /// cleared by Resume and SendResumeThread.
        /// </summary>
        private bool _stoppedForException;

        /// <summary>
        /// Source of the numeric part of every transaction id; GetAndIncTransactionId returns it as
        /// a decimal string and then increments it.
        /// </summary>
        private int _transationCounter;

        /// <summary>
        /// Holds the last string value of each WhenChanged condition, keyed by our breakpoint id;
        /// HandleBreakWhenConditionChanged compares every new value against it.
        /// </summary>
        private readonly Dictionary<long, string> _breakConditionValues = new Dictionary<long, string>();

        /// <summary>
        /// The engine's hit counts keyed by the engine breakpoint id, not by our id.
        /// HandleBreakPointSet starts an entry at 0 and HandleBreakpointList refreshes it from
        /// breakpoint_list at every break.
        /// </summary>
        private readonly Dictionary<long, uint> _engineHitCounts = new Dictionary<long, uint>();

        /// <summary>
        /// Hits counted on the client side in HandleStepDone, keyed by our breakpoint id.
        /// GetHitCount adds them to the engine count, and TransformPassCount subtracts them when it
        /// translates pass counts. AddAlreadyExistingBreakPoint must create the entry first.
        /// </summary>
        private readonly Dictionary<long, uint> _hitCountDelta = new Dictionary<long, uint>();

        private readonly bool _isRemote;

        private readonly string _ideKey;

        /// <summary>
        /// CanTrackObjects requires at least 7.4; Connected overwrites the value with the version
        /// the engine reports.
        /// </summary>
        private System.Version _phpVersion;

        /// <summary>
        /// Maps exception type names to how a hit on them is treated. BreakOnTheException reads it,
        /// and Connected sends every entry to the engine on each new connection.
        /// </summary>
        readonly ConcurrentDictionary<string, PhpExceptionInfo> _breakOn = new ConcurrentDictionary<string, PhpExceptionInfo>();

        /// <summary>
        /// Applies to exception types that have no entry in _breakOn.
        /// </summary>
        private ExceptionHitTreatment _defaultExceptionTreatment;

        private int _pageSize = DefaultPageSize;

        /// <summary>
        /// The next user-visible object id; the first id handed out is 1.
        /// </summary>
        private int _nextObjectId = 1;

        /// <summary>
        /// Maps the user-visible object id to the spl_object_id of the tracked object inside PHP.
        /// TrackingObjects is true as soon as it has any entry.
        /// </summary>
        private readonly ConcurrentDictionary<long, long> _objectIds = new ConcurrentDictionary<long, long>();

        /// <summary>
        /// Set once the helper class code has been evaluated without an exception text, so
        /// EnsureDebuggerHelperClassAndRun sends that code only until then.
        /// </summary>
        private bool _helperClassIntroduced;

        /// <summary>
        /// Holds engine ids whose breakpoint_resolved notification arrived before our own
        /// breakpoint_set response, keyed by engine id. HandleBreakPointSet applies each stored
        /// location and removes the entry.
        /// </summary>
        protected readonly Dictionary<long, SourceLocation> _resolvedBreakpoints = new Dictionary<long, SourceLocation>();

#endregion


        #region PhpProcess constructors and destructors

        /// <summary>
        /// Both public constructors chain here, so every instance starts with the three built-in
        /// error kinds set to break always.
        /// </summary>
        private PhpProcess()
        {
            var counter = 0;
            foreach (var exceptionName in UserUhandledErrors)
            {
                // counter++ is evaluated after it is read, so "Fatal error" gets 10000, "Parse
                // error" 10001 and "Unknown error" 10002.
                _breakOn.TryAdd(exceptionName, new PhpExceptionInfo(DefaultExceptionId + counter++, exceptionName, ExceptionHitTreatment.BreakAlways));
            }
        }

        /// <summary>
        /// Attach path: the process already runs, so it is attached by pid first; when listen is
        /// set, the instance is also registered to wait for an incoming engine connection.
        /// </summary>
        internal PhpProcess(int pid, string ideKey, System.Version phpVersion, bool remote, IReadOnlyList<DirectoryMap> dirMapping = null, bool listen = false) : this()
        {
            _isRemote = remote;
            Attach(pid);
            _ideKey = ideKey;
            _isListening = listen;
            _dirMapping = dirMapping;
            _phpVersion = phpVersion;
            if (_isListening)
            {
                ListenForConnection();
            }
            // Keeps the instance in TemporaryProcessStorage under its ProcessGuid until Unregister
            // or the finalizer returns it.
            TemporaryProcessStorage.Add(this);
        }

        /// <summary>
        /// Launch path: the instance registers with the listener before the process exists, so the
        /// interpreter's first connection can be matched to it; Start must be called to actually
        /// run the process.
        /// </summary>
        public PhpProcess(string exe, string args, string dir, string env, 
            string interpreterOptions, List<DirectoryMap> dirMapping = null, PhpDebugOptions options = PhpDebugOptions.None) : this()
        {
            ListenForConnection();

            // Drops one trailing backslash, so "C:\site\" becomes "C:\site" before it is used as
            // the working directory.
            if (dir.EndsWith("\\"))
            {
                dir = dir.Substring(0, dir.Length - 1);
            }
            _dirMapping = dirMapping;
            var psi = new ProcessStartInfo(exe);

            // display_errors is always switched on, so interpreterOptions is never blank after
            // this line; a null value becomes " -ddisplay_errors=on".
            interpreterOptions += " -ddisplay_errors=on";

            psi.CreateNoWindow = (options & PhpDebugOptions.CreateNoWindow) != 0;
            psi.UseShellExecute = false;
            // Interpreter options come before the script arguments; with options "-n" and args
            // "index.php" the result is "-n -ddisplay_errors=on index.php".
            psi.Arguments = (string.IsNullOrWhiteSpace(interpreterOptions) ? "" : interpreterOptions + " ") + args;
            psi.WorkingDirectory = dir;
            DebugUtils.SetupDebugEnvironmentVars(psi, env, null);

            // EnableRaisingEvents lets the Process raise Exited, which the base class can then
            // observe once the process is attached.
            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            Attach(proc);
        }

        /// <summary>
        /// Starts the attached Process, if there is one, and by default the reader thread; that
        /// thread's loop reads only while a connected socket is set.
        /// </summary>
        public void Start(bool startListening = true)
        {
            if (Process != null)
            {
                Process.Start();
            }
            if (startListening)
            {
                StartListening();
            }
        }
        private void ListenForConnection()
        {
            DebugConnectionListener.RegisterProcess(this);
        }

        /// <summary>
        /// Runs only when Unregister was never called, because Unregister suppresses finalization;
        /// it does the same cleanup of storage and listener registration.
        /// </summary>
        ~PhpProcess()
        {
            TemporaryProcessStorage.Return(ProcessGuid);
            DebugConnectionListener.UnregisterProcess(this, _isListening);
        }

#endregion

        #region Interactions with engine

        /// <summary>
        /// The engine connection drives the start of execution through SendResumeThread, so nothing
        /// happens here.
        /// </summary>
        public override void ResumeFromLaunch()
        {
            // Not needed
        }

        /// <summary>
        /// Sends run. The engine's answer to it, such as a break or stopped status, is processed
        /// later by DebugEventHandler on the reader thread.
        /// </summary>
        public override void Resume()
        {
            _stoppedForException = false;

            lock (_socketLock)
            {
                var cmd = new RunCmd(GetAndIncTransactionId());
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// Sends break to interrupt a running script; the reply is routed through DebugEventHandler
        /// like any other response.
        /// </summary>
        public override void Break()
        {
            lock (_socketLock)
            {
                var cmd = new BreakCmd(GetAndIncTransactionId());
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// Stop first asks the engine to end the script. The OS process is killed only when it is
        /// still running and the caller asked for it. The socket is then closed and the exit event
        /// raised in any case.
        /// </summary>
        public override void Terminate(bool killProcess)
        {
            Stop();
            if (!HasExited)
            {
                if (killProcess)
                {
                    Process.Kill();
                }
            }
            DisconnectAndExit();
        }

        public bool StoppedForException => _stoppedForException;

        /// <summary>
        /// Plain alias for Resume.
        /// </summary>
        public void Continue()
        {
            Resume();
        }
        /// <summary>
        /// Sets the breakpoint with the specified id as an exception breakpoint. PHP.VisualStudio event handler forwards the
        /// exception event to the client. The client internally handles what return action(step over, step out, etc.)
        /// should be taken by the debugger.
        /// </summary>
        private void SendExceptionInfo(PhpExceptionInfo exception)
        {
            // Without a socket nothing is sent. Connected sends every entry of _breakOn later.
            if (_socket == null)
            {
                return;
            }
            // Inserting the pending sentinel before the send means a second call for the same
            // exception id sends nothing, even before the engine has answered; HandleExceptionSet
            // later replaces the sentinel with the real engine id.
            lock (_exceptionBrekpointIds)
            {
                if (!_exceptionBrekpointIds.ContainsKey(exception.Id))
                {
                    _exceptionBrekpointIds.Add(exception.Id, BreakpointResetPending);
                }
                else
                {
                    return;
                }
            }

            lock (_socketLock)
            {
                // The "x" prefix makes DebugEventHandler route the response to HandleExceptionSet
                // instead of HandleBreakPointSet; with counter 7 and exception id 10000 the
                // transaction id is "x7-10000".
                var cmd = new SetExceptionBreakpointCmd(CreateCompoundId("x" + GetAndIncTransactionId(), exception.Id), exception.Name);
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// Stores or replaces the settings under the exception name, then either registers an
        /// exception breakpoint with the engine or removes the existing one, depending on the hit
        /// treatment.
        /// </summary>
        public override void SetExceptionInfo(PhpExceptionInfo exceptionInfo)
        {
            if (!_breakOn.TryAdd(exceptionInfo.Name, exceptionInfo))
            {
                _breakOn[exceptionInfo.Name] = exceptionInfo;
            }
            if (exceptionInfo.HitTreatment != ExceptionHitTreatment.NoBreak)
            {
                SendExceptionInfo(exceptionInfo);
            }
            else
            {
                SendRemoveExceptionInfo(exceptionInfo);
            }
        }

        /// <summary>
        /// Only local state changes; no command is sent, and BreakOnTheException reads the value
        /// for types that have no entry in _breakOn.
        /// </summary>
        public override void SetDefaultExceptionTreatment(ExceptionHitTreatment treatment)
        {
            _defaultExceptionTreatment = treatment;
        }

        /// <summary>
        /// Removes the breakpoint with the specified id. If the client doesn't know the breakpoint id it
        /// simply returns.
        /// </summary>
        private void SendRemoveExceptionInfo(PhpExceptionInfo exception)
        {
            // Starts at the sentinel so that an exception that was never registered, or whose
            // breakpoint_set answer has not arrived yet, sends no remove command.
            long bid = BreakpointResetPending;
            lock (_exceptionBrekpointIds)
            {
                if (_exceptionBrekpointIds.ContainsKey(exception.Id))
                {
                    bid = _exceptionBrekpointIds[exception.Id];
                }
            }
            if (bid != BreakpointResetPending)
            {
                lock (_socketLock)
                {
                    // The dictionary entry is removed only when HandleExceptionRemoved handles the
                    // "x"-prefixed response, so until then a new SendExceptionInfo for this id
                    // still sends nothing.
                    var cmd = new RemoveBreakpointCmd(CreateCompoundId("x" + GetAndIncTransactionId(), exception.Id), bid);
                    cmd.Send(_socket);
                }
            }
        }

        public override string GetIdeKey()
        {
            return _ideKey;
        }

        public override bool CanBeRemoved()
        {
            return true;
        }

        /// <summary>
        /// Called when the engine connects. The socket must be stored before the exception
        /// breakpoints are sent, because SendExceptionInfo does nothing without it. The reader
        /// thread is started before features and constants are requested, so their responses are
        /// consumed by that thread.
        /// </summary>
        public override bool Connected(int pid, string fileUri, Version phpVersion, Socket socket)
        {
            base.Connected(pid, fileUri, phpVersion, socket);
            if (!IsAttached)
            {
                Attach(pid);
            }
            DecideEncodingSettings(fileUri);
            _phpVersion = phpVersion;
            // Storing the socket, sending the exception breakpoints and starting the reader happen
            // under one lock on this instance; SendExceptionInfo takes _socketLock inside it.
            lock (this)
            {
                _socket = socket;

                if (_breakOn.Count > 0)
                {
                    foreach (var exceptionInfo in _breakOn.Values)
                    {
                        SendExceptionInfo(exceptionInfo);
                    }
                }

                StartListening();
            }

            // Connection is done, so the instance leaves TemporaryProcessStorage and the listener,
            // and the finalizer no longer needs to do that cleanup.
            Unregister();

            NegotiateFeatures();

            InitializeConstants();

            // The thread must exist before HandleProcessLoad, which passes _thread in its event
            // arguments.
            HandleThreadCreate(_socket);

            HandleProcessLoad(_socket);

            Telemetry.TrackEvent("DebuggerConnected");

            return true;
        }

        /// <summary>
        /// Only remote sessions estimate a file name encoding from the file URI; local sessions
        /// keep Encoding.Default.
        /// </summary>
        private void DecideEncodingSettings(string fileUri)
        {
            if (IsRemote)
            {
                _fileNameEncoding = XDebug.Utils.EstimateEncodingSettings(fileUri);
            }
        }

        internal override void Unregister()
        {
            TemporaryProcessStorage.Return(ProcessGuid);
            DebugConnectionListener.UnregisterProcess(this, _isListening);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Request Helpers
        /// <summary>
        /// Each call starts a new reader thread named after the process guid; nothing here checks
        /// whether one is already running.
        /// </summary>
        private void StartListening()
        {
            new Thread(DebugEventThread) { Name = "Php Debugger Thread " + ProcessGuid }.Start();
        }

        /// <summary>
        /// Peeks a new socket message and checks if it matches a specified exit code. If there is no specific exit code this method processes the whole queue until there is no
        /// next message in the queue.
        /// </summary>
        private void PeekDebugEventHandler(Func<ResponseMessage, bool> exitHandler = null)
        {
            Socket socket;
            BaseMessage newMessage;
            // The socket field is re-read on every pass, so the loop stops once DisconnectAndExit
            // clears it, once the socket reports disconnected, or once ReadMessage returns null.
            // The method also runs nested inside handlers on the reader thread, and then the inner
            // loop consumes the messages that arrive meanwhile.
            while ((socket = _socket) != null && socket.Connected && (newMessage = socket.ReadMessage()) != null)
            {
                if (newMessage is ResponseMessage msg)
                {
                    DebugEventHandler(msg);
                    // The exit check runs after dispatch, so a completion that the response just
                    // invoked has already set whatever state the predicate tests.
                    if(exitHandler != null && exitHandler(msg))
                    {
                        return;
                    }
                }
                else if (newMessage is NotifyMessage notifyMsg)
                {
                    // Only breakpoint_resolved and error notifications are handled; the remaining
                    // notifications are read and dropped.
                    switch (notifyMsg.Name)
                    {
                        case "breakpoint_resolved":
                            HandleBreakpointResolved(notifyMsg);
                            break;
                        case "error":
                            HandleErrorNotification(notifyMsg);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Routes each response by its command type. The Run and Step responses drive the stop
        /// logic, while the other types complete pending requests or update breakpoint state.
        /// </summary>
        private void DebugEventHandler(ResponseMessage response)
        {
            switch (response.Command)
            {
                case CommandType.Eval:
                    HandleEvalText(response);
                    break;

                case CommandType.Feature_Set:
                    HandleFeatureSet(response);
                    break;

                case CommandType.Feature_Get:
                    HandleFeatureGet(response);
                    break;

                case CommandType.Property_Set:
                    HandleSetProperty(response);
                    break;

                case CommandType.Property_Get:
                    HandleGetProperty(response);
                    break;

                case CommandType.Property_Value:
                    HandleGetPropertyValue(response);
                    break;

                case CommandType.Context_Get:
                    HandleEnumProperties(response);
                    break;

                case CommandType.Stack_Get:
                    HandleThreadFrameList(response);
                    break;

                case CommandType.Breakpoint_Set:
                    // Exception breakpoints use transaction ids that start with "x" (see
                    // SendExceptionInfo); all other breakpoint_set answers belong to line or
                    // function breakpoints.
                    if (response.TransactionID.StartsWith("x"))
                    {
                        HandleExceptionSet(response);
                    }
                    else
                    {
                        HandleBreakPointSet(response);
                    }
                    break;

                case CommandType.Breakpoint_Get:
                    HandleBreakpointGet(response);
                    break;

                case CommandType.Breakpoint_Update:
                    // HandleBreakpointUpdate does nothing, so enable, disable and pass-count
                    // updates are sent without checking the engine's answer.
                    HandleBreakpointUpdate(response);
                    break;

                case CommandType.Breakpoint_Remove:
                    // Same "x" routing as for breakpoint_set; a remove for a normal breakpoint may
                    // carry an "r" prefix, which HandleBreakpointRemoved reads as a reset.
                    if (response.TransactionID.StartsWith("x"))
                    {
                        HandleExceptionRemoved(response);
                    }
                    else
                    {
                        HandleBreakpointRemoved(response);
                    }
                    break;

                case CommandType.Breakpoint_List:
                    HandleBreakpointList(response);
                    break;

                case CommandType.Run:
                case CommandType.Step_Into:
                case CommandType.Step_Out:
                case CommandType.Step_Over:
                    switch (response.Status)
                    {
                        case "stopping":
                        case "stopped":
                            // The script ended or is ending, so the socket is closed and the
                            // process-exit event is raised.
                            DisconnectAndExit();
                            break;

                        case "break":
                            // Frames are loaded before anything else, because exception stacks,
                            // function breakpoint matching and the raised events all read
                            // _thread.Frames.
                            UpdateThreadFramesInfo(response);

                            //extra ListBreak point.
                            UpdateBreakpointsHitCounts();

                            // An exception stop is handled by itself: HandleException either
                            // raises the exception event or resumes execution, and no step or
                            // breakpoint event follows.
                            if (response.IsException)
                            {
                                HandleException(GetCurrentException(response));
                                break;
                            }


                            // Breakpoint/step is hit.
                            // check for special case hit conditions:

                            if (response.Command == CommandType.Run)
                            {
                                if (HandleBreakPointHit(response))
                                {
                                    break;
                                }
                            }

                            HandleStepDone(response);
                            break;
                    }
                    break;

                case CommandType.Stop:
                case CommandType.Detach:
                    // A stop or detach response ends the session in the same way as a stopped
                    // status.
                    DisconnectAndExit();
                    break;

                case CommandType.xcmd_get_executable_lines:
                    // Answer to the request sent for the ".get_executable_lines" pseudo
                    // expression; it completes a pending evaluation entry.
                    HandleGetExecutableLines(response);
                    break;

                // Other responses are not handled.
            }
        }

        // Loop for receiving and handling debugging events coming from the debugger
        private void DebugEventThread()
        {
            // The whole life of the connection runs inside this call. It returns when the socket
            // closes or is cleared, or it throws on a protocol or socket failure.
            try
            {
                PeekDebugEventHandler();
            }
            catch (XDebugException e)
            {
                // A SocketError of Success is reported as a possible timeout, any other socket
                // error by its enum name, and a null SocketError as an unexpected response.
                if (e.SocketError == SocketError.Success)
                {
                    Utils.NotifyUser(ResourceStrings.XdebugConnectionClosed, "Timeout?");
                }
                else if (e.SocketError != null)
                {
                    Utils.NotifyUser(ResourceStrings.XdebugConnectionClosed, Enum.GetName(typeof(SocketError), e.SocketError));
                }
                else
                {
                    Utils.NotifyUser(ResourceStrings.UnexpectedDebugResponse);
                }
            }
            catch (Exception e)
            {
                // we can supress only these exceptions, in other cases it is appropriate to log exception
                bool logException = !(e is ObjectDisposedException || e is SocketException);
                
                // Every failure is written to the feedback log; only failures other than a
                // disposed object or a socket error are also sent to telemetry.
                IFeedbackService.LogEntry(logException, "PHP.Debugger.PhpProcess", e.ToString());
                if (logException)
                {
                    TrackHelpers.TrackException(e);
                }
            }
            finally
            {
                // However the loop ended, the socket is closed and the exit event is raised.
                DisconnectAndExit();
            }
        }

        /// <summary>
        /// Can run several times, for example from a stopped response, from Detach and from the
        /// reader thread's finally block. The socket is shut down only once because it is nulled
        /// under the lock, but _process_Exited is called on every run.
        /// </summary>
        private void DisconnectAndExit()
        {
            try
            {
                lock (_socketLock)
                {
                    if (_socket != null)
                    {
                        _socket.Shutdown(SocketShutdown.Both);
                        _socket.Close();
                        _socket = null;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                _socket = null;
            }
            catch (Exception ex)
            {
                TrackHelpers.TrackException(ex);
            }

            _process_Exited(this, EventArgs.Empty);
        }
        #endregion

        #region XML handling

        /// <summary>
        /// UTF-8 bytes as Base64; for example "a" becomes "YQ==". Condition, eval and property-set
        /// payloads are sent in this form.
        /// </summary>
        public static string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = Encoding.UTF8.GetBytes(toEncode);
            return Convert.ToBase64String(toEncodeAsBytes);
        }

        /// <summary>
        /// Reverses EncodeTo64; Convert.FromBase64String throws a FormatException for text that is
        /// not valid Base64.
        /// </summary>
        internal static string DecodeFrom64(string encodedData)
        {
            byte[] encodedDataAsBytes = Convert.FromBase64String(encodedData);
            return Encoding.UTF8.GetString(encodedDataAsBytes);
        }

        /// <summary>
        /// Returns the value text, decoded when encoding="base64". size starts as the decoded
        /// character count, and a size attribute overrides it: for example "YWJj" decodes to "abc"
        /// with size 3, and size="10" makes it 10. A size attribute that does not parse sets size
        /// to 0, because TryParse writes 0 when it fails.
        /// </summary>
        private string ReadPhpObjectValue(XmlElement el, out long size)
        {
            bool base64 = false;
            if (el.Attributes["encoding"] != null && el.Attributes["encoding"].Value == "base64")
            {
                base64 = true;
            }

            var valueToDisplay = base64 ? DecodeFrom64(el.InnerText) : el.InnerText;
            
            // force length to be number of unicode characters
            size = valueToDisplay.Length;
            if (el.Attributes["size"] != null)
            {
                long.TryParse(el.Attributes["size"].Value, out size);
            }

            return valueToDisplay;
        }

        /// <summary>
        /// Converts one property element into an evaluation result. fullName is the expression that
        /// reaches this value, and explicitName replaces the displayed name. Uninitialized values
        /// return null so that callers can drop them.
        /// </summary>
        private PhpEvaluationResult ReadPhpObject(XmlElement el, PhpStackFrame frame, string fullName = null, string explicitName = null, long? objectId = null)
        {
            var typename = el.Attributes["type"].Value;

            if (typename == "uninitialized")
            {
                return null;
            }

            var name = explicitName ?? el.Attributes["name"].Value;
            var classname = el.Attributes["classname"]?.Value;
            var facet = el.Attributes["facet"]?.Value;
            var hasChildren = el.Attributes["children"] != null && el.Attributes["children"].Value == "1";
            PhpEvaluationResult[] children = null;
            var value = ReadPhpObjectValue(el, out long size);
            int numChildren = 0;
            if (hasChildren && el.Attributes["numchildren"] != null)
            {
                Int32.TryParse(el.Attributes["numchildren"].Value, out numChildren);
                var isRecursive = el.Attributes["recursive"] != null && el.Attributes["recursive"].Value == "1";
                // Children of a value marked recursive are not read, which stops endless nesting;
                // numChildren is still reported from the attribute.
                if (!isRecursive)
                {
                    // Builds each child's expression from the parent's: an object with fullName
                    // "$user" gives "$user->name", or "$user::$count" when the facet contains
                    // "static"; an array gives "$a[" plus the child name formatted by
                    // Utils.ValueToString plus "]"; any other type gives null.
                    children = ReadPhpObjects(el.ChildNodes, frame,
                    (childName, childFacet) => typename == "object"
                        ? (childFacet?.Contains("static") == true ? fullName + "::$" + childName : fullName + "->" + childName)
                                : typename == "array" ? fullName + "[" + Utils.ValueToString(childName) + "]" : null).ToArray();
                }
            }

            // The eval wrapper built in VerifyAndTransformExpression returns this class when the
            // expression throws, so its "message" child becomes an error result in place of the
            // object.
            if (string.Equals(classname, "RenviliaEvalError", StringComparison.OrdinalIgnoreCase))
            {
                var error = children?.FirstOrDefault(r => r.Name == "message");
                if (error != null)
                    return new PhpEvaluationResult(this, error.StringRepr, fullName, frame);
            }

            // Object ids are looked up only when the caller did not supply one and a full name
            // exists to evaluate; the frame falls back to the current top frame.
            if (!objectId.HasValue && !string.IsNullOrEmpty(fullName))
                objectId = GetObjectIdForTrackedObject(fullName, typename, frame ?? GetCurrentTopStackFrame());

            return new PhpEvaluationResult(this, value, size, typename, fullName, name, classname, facet, hasChildren, numChildren, frame, children, objectId);
        }

        /// <summary>
        /// Returns the user-visible id of an already tracked object with the same spl_object_id as
        /// the named value, or null. The lookup evaluates spl_object_id() and waits for the answer
        /// on the current thread.
        /// </summary>
        private long? GetObjectIdForTrackedObject(string name, string typeName, PhpStackFrame frame)
        {
            long? result = null;
            if (TrackingObjects && PhpEvaluationResult.CanTrackObject("object".Equals(typeName, StringComparison.OrdinalIgnoreCase), "::".Equals(name, StringComparison.OrdinalIgnoreCase), this, frame))
            {
                long? splId = null;
                EvaluateText($"spl_object_id({name})", frame, (evalResult) =>
                {
                    // Any error or non-numeric answer stores 0, which both ends the wait below and
                    // skips the lookup.
                    if (string.IsNullOrEmpty(evalResult.ExceptionText) && long.TryParse(evalResult.StringRepr, out long _splId))
                        splId = _splId;
                    else
                        splId = 0;
                }, saveEvalResult: false);
                // The evaluation may complete synchronously, for example when the frame is
                // synthetic or the expression is rejected; only when it has not completed are
                // messages pumped until it does.
                if (!splId.HasValue)
                    PeekDebugEventHandler((response) => splId.HasValue);
                if (splId != 0)
                {
                    // Reverse lookup by value; the first user id mapped to this spl_object_id is
                    // returned.
                    foreach (var objId in _objectIds.Where(objId => objId.Value == splId))
                    {
                        return objId.Key;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps only "property" elements and drops the null results of uninitialized values.
        /// getChildFullName receives each child's name and facet attributes.
        /// </summary>
        private IEnumerable<PhpEvaluationResult> ReadPhpObjects(XmlNodeList list, PhpStackFrame frame, Func<string, string, string> getChildFullName = null)
        {
            return (from XmlElement child in list where "property".Equals(child.Name, StringComparison.OrdinalIgnoreCase) 
                    select new { c = child, result = ReadPhpObject(child, frame, getChildFullName?.Invoke(child.Attributes["name"].Value, child.Attributes["facet"]?.Value)) } into cx where cx.result != null
                    select cx.result);
        }

        /// <summary>
        /// Reads every child node of a breakpoint_list answer as a breakpoint element; none of them
        /// is filtered out by name.
        /// </summary>
        private IEnumerable<PhpBreakpointInfo> ReadPhpBreakpointsList(XmlNodeList list)
        {
            return (from XmlElement child in list
                    select new { c = child, result = ReadPhpBreakpointInfo(child) } into cx where cx.result != null
                    select cx.result);
        }

        /// <summary>
        /// long.Parse and UInt32.Parse throw when id, hit_count or hit_value is missing, while a
        /// missing lineno gives 0, because Convert.ToInt32 returns 0 for null. The file name is
        /// decoded and normalized in the same way as the stack frame paths.
        /// </summary>
        private PhpBreakpointInfo ReadPhpBreakpointInfo(XmlNode element)           
        {
            var breakpointId = long.Parse(element.Attributes["id"]?.Value);
            var type = element.Attributes["type"]?.Value;
            var state = element.Attributes["state"]?.Value;
            var resolved = element.Attributes["resolved"]?.Value;
            var filename = XDebug.Utils.DecodeUri(element.Attributes["filename"]?.Value); 
            filename = XDebug.Utils.NormalizeIncomingPath(filename);
            var lineNo = Convert.ToInt32(element.Attributes["lineno"]?.Value);
            var function = element.Attributes["function"]?.Value;
            var exception = element.Attributes["exception"]?.Value;
            var expression = element.Attributes["expression"]?.Value;
            var hitCount = UInt32.Parse(element.Attributes["hit_count"]?.Value);
            var hitCondition = element.Attributes["hit_condition"]?.Value;
            var hitValue = UInt32.Parse(element.Attributes["hit_value"]?.Value);
            return new PhpBreakpointInfo(breakpointId, type, state, resolved, filename, lineNo, function, exception, expression, hitCount, hitCondition, hitValue);
        }
        #endregion

        #region Handle XDebug responses
        /// <summary>
        /// Feature set responses carry nothing this class uses.
        /// </summary>
        private void HandleFeatureSet(ResponseMessage response)
        {
        }

        /// <summary>
        /// Only max_children is used: a reply with inner text "50" sets _pageSize to 50. Feature
        /// names that are not in the Features enum, and values that do not parse, change nothing.
        /// </summary>
        private void HandleFeatureGet(ResponseMessage response)
        {
            var feature = response["feature_name"];
            if (feature == null || !Enum.TryParse(feature, out Features featureResult))
                return;
            if (featureResult == Features.max_children)
            {
                if (Int32.TryParse(response.Element.InnerText, out int pageSize))
                {
                    _pageSize = pageSize;
                }
            }
        }

        /// <summary>
        /// Completes an EnumFrames request. Each "stack" element becomes a PhpStackFrame whose
        /// index is its position in the answer, counting from 0, while level keeps the engine's own
        /// value.
        /// </summary>
        private void HandleThreadFrameList(ResponseMessage msg)
        {
            TryGetEmbededId(msg.TransactionID, out int callbackId);

            FrameInfo info;
            lock (_pendingFramesEnum)
            {
                // The indexer expects the pending entry to exist; an unknown callback id throws
                // KeyNotFoundException here.
                info = _pendingFramesEnum[callbackId];
                _pendingFramesEnum.Remove(callbackId);
                _ids.Free(callbackId);
            }

            var outFrm = new List<PhpStackFrame>();
            var i = 0;
            foreach (var child in msg.ChildNodes)
            {
                if (((XmlElement)child).Name.Equals("stack", StringComparison.OrdinalIgnoreCase))
                {
                    var xmlEl = (XmlElement)child;
                    var filename = XDebug.Utils.DecodeUri(xmlEl.Attributes["filename"].Value);
                    var isInPharFile = filename.StartsWith("phar://") || (filename.StartsWith("file://") && filename.EndsWith(".phar"));
                    filename = XDebug.Utils.NormalizeIncomingPath(filename);
                    if (!uint.TryParse(xmlEl.Attributes["lineno"].Value, out uint line))
                    {
                        line = 1;
                    }
                    var level = Convert.ToInt32(xmlEl.Attributes["level"].Value);
                    var function = xmlEl.Attributes["where"].Value;
                    var wherePhp = xmlEl.Attributes["type"].Value;

                    var frame = new PhpStackFrame(_thread, function, filename, line, i++, level, wherePhp, isInPharFile);
                    if (frame != null)
                    {
                        outFrm.Add(frame);
                    }
                }
            }
            info.Completion(outFrm);
        }

        /// <summary>
        /// Completes a SetProperty request with the engine's success flag only; the reply body is
        /// not read.
        /// </summary>
        private void HandleSetProperty(ResponseMessage msg)
        {
            TryGetEmbededId(msg.TransactionID, out int callbackId);

            PropertySetInfo info;
            lock (_pendingSetProperty)
            {
                info = _pendingSetProperty[callbackId];
                _pendingSetProperty.Remove(callbackId);
                _ids.Free(callbackId);
            }
            info.Completion(msg.Success);
        }

        /// <summary>
        /// Completes an EnumContextProperties request. Each child's full name is its own name, and
        /// locals also get the superglobals and constants containers appended.
        /// </summary>
        private void HandleEnumProperties(ResponseMessage msg)
        {
            TryGetEmbededId(msg.TransactionID, out int callbackId);

            PropertyInfo info;
            lock (_pendingPropertiesEnum)
            {
                info = _pendingPropertiesEnum[callbackId];
                _pendingPropertiesEnum.Remove(callbackId);
                _ids.Free(callbackId);
            }

            var result = ReadPhpObjects(msg.Element.ChildNodes, info.Frame, (name, _) => name).ToArray();
            if(msg.Context == ContextId.Locals)
            {
                // add $_SUPERGLO* and $_CONSTANTS array for locals
                result = AddSuperglobalsAndConstantsContainer(result, info.Frame);
            }
            info.Completion(result);
        }

        /// <summary>
        /// In a case of locals structure results, it creates locals variables results and then Superglobals and Constants extra results.
        /// If there is no variables 2 collections, Superglobals and Constants, will be returned.
        /// </summary>
        /// <param name="variables"></param>
        /// <param name="frame"></param>
        /// <returns></returns>
        private PhpEvaluationResult[] AddSuperglobalsAndConstantsContainer(PhpEvaluationResult[] variables, PhpStackFrame frame)
        {
            var superglobalsContainer = CreateSuperglobalsContainer(frame);
            var constantsContainer = CreateConstantsContainer(frame);
            
            if(variables != null)
            {
                int old = variables.Length;
                Array.Resize(ref variables, old + 2);
                variables[old] = superglobalsContainer;
                variables[old + 1] = constantsContainer;
            }
            else
            {
                variables = new PhpEvaluationResult[2];
                variables[0] = superglobalsContainer;
                variables[1] = constantsContainer;
            }
            return variables;
        }

        /// <summary>
        /// Creates empty project Superglobals structure.
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        internal PhpEvaluationResult CreateSuperglobalsContainer(PhpStackFrame frame)
        {
            return new PhpEvaluationResult(this, PhpEvaluationResult.ContainerType.SuperGlobals, frame);
        }

        /// <summary>
        /// Creates empty project Constants structure.
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        internal PhpEvaluationResult CreateConstantsContainer(PhpStackFrame frame)
        {
            return new PhpEvaluationResult(this, PhpEvaluationResult.ContainerType.Constants, frame);
        }

        /// <summary>
        /// Completes a GetPropertyValue request with the possibly decoded value text; the size from
        /// the reply is discarded.
        /// </summary>
        private void HandleGetPropertyValue(ResponseMessage msg)
        {
            TryGetEmbededId(msg.TransactionID, out int callbackId);

            PropertyGetValueInfo info;
            lock (_pendingGetValueProperty)
            {
                info = _pendingGetValueProperty[callbackId];
                _pendingGetValueProperty.Remove(callbackId);
                _ids.Free(callbackId);
            }

            var result = ReadPhpObjectValue(msg.Element, out long _);
            info.Completion(result);
        }

        /// <summary>
        /// Completes a GetProperty request. A property reply is read with the requested name as
        /// both full and displayed name; an error reply becomes an error result carrying the
        /// engine's numeric code.
        /// </summary>
        private void HandleGetProperty(ResponseMessage msg)
        {
            TryGetEmbededId(msg.TransactionID, out int callbackId);

            PropertyGetInfo info;
            lock (_pendingGetProperty)
            {
                info = _pendingGetProperty[callbackId];
                _pendingGetProperty.Remove(callbackId);
                _ids.Free(callbackId);
            }

            PhpEvaluationResult result = null;
            var xmlEl = msg.ChildNodes.Count > 0 ? msg.ChildNodes[0] as XmlElement : null;
            if (xmlEl.Name.Equals("property", StringComparison.OrdinalIgnoreCase))
            {
                result = ReadPhpObject(xmlEl, info.Frame, info.Property, info.Property);
            }
            else if (xmlEl.Name.Equals("error", StringComparison.OrdinalIgnoreCase))
            {
                // A missing or non-numeric code attribute gives code 0.
                int.TryParse(xmlEl.GetAttribute("code"), out int code);
                result = new PhpEvaluationResult(this, xmlEl.InnerText, info.Property, info.Frame, errorCode: code);
            }
            info.Completion(result);
        }

        /// <summary>
        /// Completes an evaluation started by EvaluateTextInternal. Expression and ObjectId come
        /// from the pending entry, and a non-null ObjectId keeps ReadPhpObject from looking the
        /// object up again.
        /// </summary>
        private void HandleEvalText(ResponseMessage msg)
        {
            TryGetEmbededId(msg.TransactionID, out int callbackId);
            // the evaluated text
            CompletionInfo info;
            lock (_pendingEvaluations)
            {
                info = _pendingEvaluations[callbackId];
                _pendingEvaluations.Remove(callbackId);
                _ids.Free(callbackId);
            }

            PhpEvaluationResult result = null;
            var xmlEl = msg.ChildNodes.Count > 0 ? msg.ChildNodes[0] as XmlElement : null;
            if (xmlEl != null && string.Equals(xmlEl.Name, "property", StringComparison.OrdinalIgnoreCase))
            {
                result = ReadPhpObject(xmlEl, info.Frame, info.Expression, info.Expression, info.ObjectId);
            }
            else if (xmlEl != null && string.Equals(xmlEl.Name, "error", StringComparison.OrdinalIgnoreCase))
            {
                // An error reply becomes an error result with the reply text, and the failed
                // expression is also sent to telemetry.
                result = new PhpEvaluationResult(this, xmlEl.InnerText, info.Expression, info.Frame);
                TrackHelpers.TrackException(new ArgumentException("Error evaluating expression in Xdebug."), new Dictionary<string, string>()
                {
                    {"Expression", info?.Expression },
                    {"InnerText", xmlEl?.InnerText }
                });
            }
            else
            {
                var ex = new ArgumentException("Invalid property received from Xdebug.");
                TrackHelpers.TrackException(ex, new Dictionary<string, string>()
                {
                    {"Name", xmlEl?.Name},
                    {"OuterXml", msg?.Doc?.OuterXml }
                });
            }
            // The completion is always invoked, and its argument is null when the reply held
            // neither a property nor an error; callers such as EnsureDebuggerHelperClassAndRun
            // check for that null.
            info.Completion(result);
        }

        /// <summary>
        /// Completes a GetBreakpoint request with the first child of the reply, read as a
        /// breakpoint element.
        /// </summary>
        private void HandleBreakpointGet(ResponseMessage msg)
        {
            TryGetEmbededId(msg.TransactionID, out int callbackId);

            BreakpointGetInfo info;
            lock (_pendingGetBreakpoint)
            {
                info = _pendingGetBreakpoint[callbackId];
                _pendingGetBreakpoint.Remove(callbackId);
                _ids.Free(callbackId);
            }

            var result = ReadPhpBreakpointInfo(msg.ChildNodes[0]);
            info.Completion(result);
        }

        /// <summary>
        /// Refreshes _engineHitCounts from a breakpoint_list answer, keyed by the engine breakpoint
        /// id, not our id.
        /// </summary>
        private void HandleBreakpointList(ResponseMessage msg)
        {
            var lst = this.ReadPhpBreakpointsList(msg.ChildNodes);
            foreach(var bp in lst)
            {
                _engineHitCounts[bp.BreakpointId] = bp.HitCount;
            }
        }

        private void HandleBreakpointUpdate(ResponseMessage msg)
        {

        }

        /// <summary>
        /// An "r" prefix marks a remove that ResetBreakpoint sent; for "r12-5" the embedded id is
        /// still 5. Bound id, engine hit count and remembered condition value are dropped in both
        /// cases, but a reset keeps the breakpoint in its maps so that the following BindBreakpoint
        /// reuses it.
        /// </summary>
        private void HandleBreakpointRemoved(ResponseMessage msg)
        {
            var transactionId = msg.TransactionID;
            var reset = transactionId.StartsWith("r");

            if (TryGetEmbededId(transactionId, out int embeddedId) &&
                _breakpoints.TryGetValue(embeddedId, out PhpBreakpoint breakpoint))
            {
                _boundBreakpointIds.TryRemove(breakpoint.Id, out long boundId);
                _engineHitCounts.Remove(boundId);
                if(_breakConditionValues.ContainsKey(breakpoint.Id))
                {
                    _breakConditionValues.Remove(breakpoint.Id);
                }
                if(!reset)
                {
                    _breakpoints.Remove(breakpoint.Id);
                    if(breakpoint.LocationKind == PhpBreakpointLocationKind.Line)
                    {
                        _breakpointsMap.Remove(new SourceLocation(breakpoint.Filename, breakpoint.LineNo));
                    }
                    else if(breakpoint.LocationKind == PhpBreakpointLocationKind.Function)
                    {
                        _funcBreakpoints.Remove(breakpoint.FunctionName);
                    }
                }                
            }
        }

        /// <summary>
        /// Handles breakpoint_resolved notifications, which the resolved_breakpoints feature set in
        /// NegotiateFeatures switches on. The engine reports the actual location, which is mapped
        /// back to a local absolute URI.
        /// </summary>
        private void HandleBreakpointResolved(NotifyMessage msg)
        {
            var node = msg.ChildNodes[0];
            ParseFilenameAndLineNumber(node, out string fileName, out uint lineNumber);
            var boundIdStr = node.Attributes["id"].Value;
            if (!long.TryParse(boundIdStr, out long boundId))
            {
                TrackHelpers.TrackException(new ArgumentException("Invalid breakpoint Id.", nameof(boundId)), new Dictionary<string, string>()
                {
                    {"breakpointIdStr", boundIdStr}
                });
                return;
            }

            var unboundLocation = GetMappedSourceLocation(fileName, lineNumber);

            // If our breakpoint_set answer already linked an engine id to one of our breakpoints,
            // that breakpoint is moved to the resolved location at once; otherwise the location is
            // stored until HandleBreakPointSet sees that engine id.
            if (IsBreakpointUnresolved(boundId, out long unboundId)
                && _breakpoints.TryGetValue(unboundId, out PhpBreakpoint unboundBreakpoint))
            {
                UpdateExistingBreakpoint(unboundBreakpoint, unboundLocation);
                OnBreakpointResolved(unboundBreakpoint);
            }
            else
            {
                // Dictionary.Add throws ArgumentException if a location for the same engine id is
                // already waiting.
                _resolvedBreakpoints.Add(boundId, unboundLocation);
            }
        }

        /// <summary>
        /// Reverse lookup from engine id to our id. When no entry has this value, FirstOrDefault
        /// yields the default pair (0, 0) and the method returns false.
        /// </summary>
        private bool IsBreakpointUnresolved(long boundBreakpointId, out long unboundId)
        {
            var unresolvedBound = _boundBreakpointIds.FirstOrDefault(bpId => bpId.Value == boundBreakpointId);
            unboundId = unresolvedBound.Key;
            return !unresolvedBound.Equals(default(KeyValuePair<long, long>));
        }

        /// <summary>
        /// Error notifications for exceptions that should not break are only shown to the user;
        /// exceptions that do break are reported through the Run or Step response that follows.
        /// </summary>
        private void HandleErrorNotification(NotifyMessage msg)
        {
            var exception = GetCurrentException(msg);
            if (!BreakOnTheException(exception))
            {
                Utils.NotifyUser($"{exception.GetDescription()}");
            }
        }

        private void HandleProcessLoad(Socket socket)
        {
            OnProcessLoaded(new ThreadEventArgs(_thread));
        }

        /// <summary>
        /// For "x7-10000" the exception id is 10000; the engine id from the reply replaces the
        /// pending sentinel, and SendRemoveExceptionInfo can use it from then on. long.Parse throws
        /// if the reply has no id.
        /// </summary>
        private void HandleExceptionSet(ResponseMessage msg)
        {
            // on success we will have the ID of the breakpoint set in the engine, otherwize an error message.
            TryGetEmbededId(msg.TransactionID, out long eid);
            lock (_exceptionBrekpointIds)
            {
                _exceptionBrekpointIds[eid] = long.Parse(msg["id"]);// we get the engine breakpoint id for this breakpoint, so we can delete/update it
            }
        }

        /// <summary>
        /// Forgets the engine id once the engine confirms the removal, so a later SendExceptionInfo
        /// for the same exception registers it again.
        /// </summary>
        private void HandleExceptionRemoved(ResponseMessage msg)
        {
            TryGetEmbededId(msg.TransactionID, out long eid);
            lock (_exceptionBrekpointIds)
            {
                if (_exceptionBrekpointIds.ContainsKey(eid))
                {
                    _exceptionBrekpointIds.Remove(eid);
                }
            }
        }

        /// <summary>
        /// The transaction id carries our breakpoint id, which BindBreakpoint put there. The engine
        /// id from the reply is stored and its hit count starts at 0, and a location reported early
        /// by breakpoint_resolved is applied now.
        /// </summary>
        private void HandleBreakPointSet(ResponseMessage msg)
        {
            // on success we will have the ID of the breakpoint set in the engine, otherwise an error message.
            PhpBreakpoint breakpoint;
            if (TryGetEmbededId(msg.TransactionID, out long bid) && _breakpoints.TryGetValue(bid, out breakpoint))
            {
                var boundId = long.Parse(msg["id"]); // we get the engine breakpoint id for this breakpoint, so we can delete/update it
                _boundBreakpointIds[breakpoint.Id] = boundId;
                _engineHitCounts[boundId] = 0;

                // Any value of the resolved attribute other than "unresolved", including a missing
                // attribute, counts as resolved.
                var resolved = msg["resolved"] != "unresolved";

                if (_resolvedBreakpoints.TryGetValue(boundId, out SourceLocation unboundLocation))
                {
                    UpdateExistingBreakpoint(breakpoint, unboundLocation);
                    _resolvedBreakpoints.Remove(boundId);
                }

                // SetPassCount does nothing until the breakpoint has an engine id, which exists
                // only from this point, so a pass count other than Always is sent again now,
                // translated by TransformPassCount.
                if (breakpoint.PassCountKind != PhpBreakpointPassCountKind.Always)
                {
                    SetPassCount(breakpoint, breakpoint.PassCountKind, breakpoint.PassCount);
                }

                if(resolved)
                {
                    OnBreakpointResolved(breakpoint);
                }
                else
                {
                    OnBreakpointBindFailed(new BreakpointEventArgs(breakpoint));
                }
            }
        }

        /// <summary>
        /// Raises bind-succeeded only the first time a breakpoint resolves; after a reset, or after
        /// a hit reported through OnBreakpointHit, nothing more is raised.
        /// </summary>
        private void OnBreakpointResolved(PhpBreakpoint unbound)
        {
            if (!_breakpointBound.ContainsKey(unbound.Id))
            {
                OnBreakpointBindSucceeded(new BreakpointEventArgs(unbound));
                _breakpointBound.Add(unbound.Id, true);
            }
        }

        /// <summary>
        /// Re-keys the breakpoint in _breakpointsMap: the old file and line key is removed, the
        /// breakpoint is updated and then stored under the new location, so later stops are found
        /// at the resolved line.
        /// </summary>
        private void UpdateExistingBreakpoint(PhpBreakpoint unbound, SourceLocation newLocation)
        {
            _breakpointsMap.Remove(new SourceLocation(unbound.Filename, unbound.LineNo));
            unbound.UpdateFileNameAndLineNumber(newLocation.Path.LocalPath, newLocation.LineNumber);
            _breakpointsMap[newLocation] = unbound;
        }

        /// <summary>
        /// Joins the counter part and the embedded id with a dash, so ("12", 5) gives "12-5";
        /// prefixes such as "x" or "r" are put in front by the callers.
        /// </summary>
        private static string CreateCompoundId(string transId, long embeddedId)
        {
            return $"{transId}-{embeddedId}";
        }

        /// <summary>
        /// Parses whatever follows the first '-': "x12-5" and "r12-5" both give 5, while "12" has
        /// no dash and returns false with 0.
        /// </summary>
        private static bool TryGetEmbededId(string transId, out long bid)
        {
            bid = 0;
            int startPos = transId.IndexOf("-");
            if (startPos != -1)
            {
                startPos = transId.IndexOf("-") + 1;
                return long.TryParse(transId.Substring(startPos, transId.Length - startPos), out bid);
            }
            return false;
        }

        private static bool TryGetEmbededId(string transId, out int bid)
        {
            bid = 0;
            int startPos = transId.IndexOf("-");
            if (startPos != -1)
            {
                startPos = transId.IndexOf("-") + 1;
                return int.TryParse(transId.Substring(startPos, transId.Length - startPos), out bid);
            }
            return false;
        }

        /// <summary>
        /// The file name is decoded and normalized, and failures there are tracked and rethrown. An
        /// invalid lineno is only tracked and leaves lineNumber at 0, because TryParse writes 0
        /// when it fails.
        /// </summary>
        private static void ParseFilenameAndLineNumber(XmlNode node, out string fileName, out uint lineNumber)
        {
            fileName = null;
            try
            {
                fileName = node.Attributes["filename"].Value;
                fileName = XDebug.Utils.DecodeUri(fileName);
                fileName = XDebug.Utils.NormalizeIncomingPath(fileName);
            }
            catch (Exception ex)
            {
                TrackHelpers.TrackException(ex, new Dictionary<string, string>()
                {
                    {"fileName", fileName}
                });
                throw;
            }

            var lineNumberStr = node.Attributes["lineno"].Value;
            if (!uint.TryParse(lineNumberStr, out lineNumber))
            {
                TrackHelpers.TrackException(new ArgumentException("Invalid lineno.", "lineno"), new Dictionary<string, string>()
                 {
                    {"lineno", lineNumberStr}
                });
            }
        }

        /// <summary>
        /// Ends every stop that was not an exception or a reported breakpoint hit. A stop on a
        /// bound line breakpoint, or on a function breakpoint when the stack grew, is counted into
        /// _hitCountDelta; then the stop is reported as entry point or step complete.
        /// </summary>
        private void HandleStepDone(ResponseMessage msg)
        {
            var node = msg.ChildNodes[0];
            ParseFilenameAndLineNumber(node, out string filename, out uint breakpointLineNumber);
            // Breakpoints are keyed by local absolute URI and line, so the engine path has to go
            // through GetMappedSourceLocation before the lookup.
            _breakpointsMap.TryGetValue(GetMappedSourceLocation(filename, breakpointLineNumber), out PhpBreakpoint breakpointResolved);
            var countCondition = breakpointResolved != null && _boundBreakpointIds.ContainsKey(breakpointResolved.Id);
            if (countCondition ||
                (PreviousStackFrames != null &&
                _thread.Frames != null &&
                _thread.Frames.Count() > PreviousStackFrames.Count() &&
                _funcBreakpoints.TryGetValue(_thread.Frames.First().FunctionName, out breakpointResolved)))
            {
                if (breakpointResolved.IsEnabled)
                {
                    _handleEntryPointHit = false;
                    // The indexer needs the entry that AddAlreadyExistingBreakPoint created. With
                    // engine count 4 and delta 1, GetHitCount reports 5.
                    _hitCountDelta[breakpointResolved.Id]++;
                    if(breakpointResolved.PassCountKind != PhpBreakpointPassCountKind.Always)
                    {
                        // The pass count is sent again after each counted hit, because the new
                        // delta changes the value TransformPassCount derives.
                        SetPassCount(breakpointResolved, breakpointResolved.PassCountKind, breakpointResolved.PassCount);
                    }
                }
            }

            // The first stop is the entry point unless it was already counted as a breakpoint hit
            // above.
            if (_handleEntryPointHit)
            {
                _handleEntryPointHit = false;
                OnEntryPoint(new ThreadEventArgs(_thread));
            }
            else
            {
                OnStepComplete(new ThreadEventArgs(_thread));
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// The engine's answer is read by HandleBreakpointList; UpdateBreakpointsHitCounts waits
        /// for it.
        /// </summary>
        private void ListBreakpoints()
        {
            lock (_socketLock)
            {
                var cmd = new ListBreakpointsCmd(GetAndIncTransactionId());
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// Requests the full stack and blocks by pumping messages until HandleThreadFrameList fills
        /// frames. An empty stack at an exception is rebuilt from the exception message where
        /// possible.
        /// </summary>
        private void UpdateThreadFramesInfo(ResponseMessage msg)
        {
            IReadOnlyList<PhpStackFrame> frames = null;
            EnumFrames(_thread.Id, (List<PhpStackFrame> res) => {
                frames = res;
            }
            );
            PeekDebugEventHandler((response) => frames != null);
            
            if(frames != null && frames.Count == 0)
            {
                // Sometimes Xdebug does not send stack of an exception. It may occur for Fatal errors.
                Utils.TryGetStackFramesFromException(GetCurrentException(msg), _thread, out frames);
            }
            
            PreviousStackFrames = frames;
            _thread.Frames = frames;
        }

        /// <summary>
        /// Sends breakpoint_list and pumps messages until that answer has been handled, so
        /// _engineHitCounts is current before breakpoint hits are judged.
        /// </summary>
        private void UpdateBreakpointsHitCounts()
        {
            ListBreakpoints();
            PeekDebugEventHandler((response) => response.Command == CommandType.Breakpoint_List);
        }

        /// <summary>
        /// The hit count is the engine's count plus the client-side delta; a breakpoint without an
        /// engine id reports 0.
        /// </summary>
        internal override uint GetHitCount(PhpBreakpoint breakpoint)
        {
            if (!IsBreakpointBound(breakpoint, out long boundBreakpointId))
            {
                return 0;
            }
            return _engineHitCounts[boundBreakpointId] + _hitCountDelta[breakpoint.Id];
        }

        /// <summary>
        /// Only a reset to zero has an effect; any other value, or a breakpoint that is already at
        /// zero, changes nothing.
        /// </summary>
        internal override void SetHitCount(PhpBreakpoint breakpoint, uint hitCount)
        {
            if (!IsBreakpointBound(breakpoint, out _))
            {
                return;
            }
            if (hitCount == 0 && GetHitCount(breakpoint) != 0)
            {
                // PHP does not support resetting the hit count so temporarily remove and bind again to reset.
                _hitCountDelta[breakpoint.Id] = 0;
                ResetBreakpoint(breakpoint);
            }
        }

        private void HandleGetExecutableLines(ResponseMessage msg)
        {
            TryGetEmbededId(msg.TransactionID, out int callbackId);

            // the evaluated text
            CompletionInfo info;
            lock (_pendingEvaluations)
            {
                info = _pendingEvaluations[callbackId];
                _pendingEvaluations.Remove(callbackId);
                _ids.Free(callbackId);
            }

            var xmlText = msg.Doc.InnerXml;
            var lines = msg.ChildNodes.Count > 0 ? msg.ChildNodes[0] as XmlElement : null;

            var resultChildren = new List<PhpEvaluationResult>(lines.ChildNodes.Count);
            for (var i = 0; i < lines.ChildNodes.Count; ++i)
            {
                var iline = lines.ChildNodes[i];
                var expr = $"[{i}]";
                var child = new PhpEvaluationResult(this, iline.Attributes["lineno"].Value, 0, "int", info.Expression + expr, expr, null, null, false, 0, info.Frame);
                resultChildren.Add(child);
            }

            var result = new PhpEvaluationResult(this, string.Empty, resultChildren.Count, "array", info.Expression, info.Expression, null, null, resultChildren.Any(), resultChildren.Count, info.Frame, resultChildren.ToArray());
            info.Completion(result);
        }

        #endregion

        #region Debugger Events

        /// <summary>
        /// The session exposes a single thread with id 1.
        /// </summary>
        private void HandleThreadCreate(Socket socket)
        {
            var thread = _thread = new PhpThread(this, 1, true);
            OnThreadCreated(new ThreadEventArgs(thread));
        }

        /// <summary>
        /// Returns true when the stop matches a line breakpoint at the mapped location, or a
        /// function breakpoint on the top frame, so the caller skips HandleStepDone; false sends
        /// the stop on as a step.
        /// </summary>
        private bool HandleBreakPointHit(ResponseMessage resp)
        {
            var filename = XDebug.Utils.DecodeUri(resp.ChildNodes[0].Attributes["filename"].Value);
            filename = XDebug.Utils.NormalizeIncomingPath(filename);
            uint breakpointLineNumber = Convert.ToUInt32(resp.ChildNodes[0].Attributes["lineno"].Value);
            if (_breakpointsMap.TryGetValue(GetMappedSourceLocation(filename, breakpointLineNumber), out PhpBreakpoint unboundBreakpoint)
                || (_thread.Frames != null && 
                _thread.Frames.Count > 0 &&
                _funcBreakpoints.TryGetValue(_thread.Frames.First().FunctionName, out unboundBreakpoint)))
            {
                //Only lineBreakpoints are bounded. There is not need to check function breakpoints. They are always hit.
                if (unboundBreakpoint.ConditionKind == PhpBreakpointConditionKind.WhenChanged)
                {
                    // If needed to do, we evaluate conditional breakpoints and break only when the value of the condition has changed.
                    return HandleBreakWhenConditionChanged(unboundBreakpoint, filename, breakpointLineNumber);
                }
                else if (unboundBreakpoint.PassCountKind == PhpBreakpointPassCountKind.Every)
                {
                    // If the break point is break after every N hits we need to reset the count.
                    SetPassCount(unboundBreakpoint, unboundBreakpoint.PassCountKind, unboundBreakpoint.PassCount);
                }
                
                OnBreakpointHit(new BreakpointHitEventArgs(unboundBreakpoint, _thread));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Evaluates condition when expressions are not always true, and when it is needed break only when the value of
        /// an expression has changed. 
        /// </summary>
        /// <param name="unboundBreakpoint"></param>
        /// <param name="fileName"></param>
        /// <param name="lineNumber"></param>
        /// <returns></returns>
        private bool HandleBreakWhenConditionChanged(PhpBreakpoint unboundBreakpoint, string fileName, uint lineNumber)
        {
            PhpEvaluationResult result = null;

            // A placeholder frame at the stop location, used only to carry location data into the
            // evaluation; it belongs to no thread.
            var dummy = new PhpStackFrame(null, "Dummy-StackFrame", fileName, lineNumber, int.MaxValue, 0, "eval", false);
            EvaluateText(
                text: unboundBreakpoint.Condition,
                frame: dummy,
                completion: (obj) => result = obj, saveEvalResult: false);

            if (result == null)
                PeekDebugEventHandler((response) => result != null);

            // Let's remember if the condition is met first time, or if the value has changed, break, otherwise, 
            // continue further execution

            if (_breakConditionValues.TryGetValue(unboundBreakpoint.Id, out string condValue))
            {
                if (result.StringRepr != condValue)
                {
                    _breakConditionValues[unboundBreakpoint.Id] = result.StringRepr;
                    OnBreakpointHit(new BreakpointHitEventArgs(unboundBreakpoint, _thread));
                    return true;
                }
            }
            else
            {
                _breakConditionValues[unboundBreakpoint.Id] = result.StringRepr;
            }
            Resume();
            // Returns true even after resuming, so the caller does not also report the stop as a
            // step.
            return true;
        }

        /// <summary>
        /// A per-type setting wins; otherwise the default treatment decides. Any treatment other
        /// than NoBreak means break.
        /// </summary>
        private bool BreakOnTheException(PhpException exception)
        {
            if (_breakOn.TryGetValue(exception.TypeName, out PhpExceptionInfo exceptionInfo))
            {
                return exceptionInfo.HitTreatment != ExceptionHitTreatment.NoBreak;
            }
            return _defaultExceptionTreatment != ExceptionHitTreatment.NoBreak;
        }

        /// <summary>
        /// Exception stops carry the type name in the "exception" attribute; other responses give
        /// null.
        /// </summary>
        private PhpException GetCurrentException(ResponseMessage msg)
        {
            if (!msg.IsException) {
                return null;
            }
            return extractPhpExceptionFromMsg(msg.ChildNodes, "exception");
        }

        /// <summary>
        /// Error notifications carry the type name in the "type" attribute; other notifications
        /// give null.
        /// </summary>
        private PhpException GetCurrentException(NotifyMessage msg)
        {
            if (msg.Name != "error")
            {
                return null;
            }
            return extractPhpExceptionFromMsg(msg.ChildNodes, "type");
        }

        /// <summary>
        /// Extracts PHP exception from the first node of given childNodes. The type of the exception is pulled out
        /// from the attribute with typeNameAttribute name. Filename and lineNumber are optional attributes,
        /// this is due to different interpretation of various (Fatal) errors in the PHP.
        /// </summary>
        /// <param name="msgChildNodes"></param>
        /// <param name="typeNameAttribute"></param>
        /// <returns></returns>
        private PhpException extractPhpExceptionFromMsg(XmlNodeList msgChildNodes, string typeNameAttribute)
        {
            // These defaults are kept only when there are no child nodes. A missing lineno
            // attribute still gives 0 rather than 1, because TryParse overwrites the value.
            string typeName = String.Empty;
            string exceptionMessage = String.Empty;
            string filename = String.Empty;
            uint lineno = 1;
            if (msgChildNodes.Count > 0)
            {
                var firstNode = msgChildNodes[0];
                typeName = firstNode.Attributes[typeNameAttribute].Value;
                exceptionMessage = firstNode.InnerText;
                filename = XDebug.Utils.DecodeUri(firstNode.Attributes["filename"]?.Value);
                filename = XDebug.Utils.NormalizeIncomingPath(filename);
                uint.TryParse(firstNode.Attributes["lineno"]?.Value, out lineno);
            }
            if (typeName != null && exceptionMessage != null)
            {
                return new PhpException()
                {
                    TypeName = typeName,
                    ExceptionMessage = exceptionMessage,
                    FileName = filename,
                    LineNumber = lineno,
                    UserUnhandled = UserUhandledErrors.Contains(typeName)
                };
            }
            return null;
        }

        /// <summary>
        /// A breaking exception raises the event and marks the stop so that StoppedForException
        /// reports it; otherwise execution resumes at once without any event.
        /// </summary>
        private void HandleException(PhpException exception)
        {
            if (BreakOnTheException(exception))
            {
                OnExceptionRaised(new ExceptionRaisedEventArgs(_thread, exception));
                _stoppedForException = true;
                Telemetry.TrackEvent("DebuggerStopedForException", new Dictionary<string, string>()
                {
                    { "type", exception.TypeName },
                    { "message", exception.ExceptionMessage }
                });
            }
            else
            {
                Resume();
            }
        }
        #endregion

        #region Debugger Commands

        /// <summary>
        /// Each step command is answered with a Step response that DebugEventHandler handles like a
        /// break.
        /// </summary>
        internal override void SendStepOut(int identity)
        {
            lock (_socketLock)
            {
                var cmd = new StepOutCmd(GetAndIncTransactionId());
                cmd.Send(_socket);
            }
        }

        internal override void SendStepOver(int identity)
        {
            lock (_socketLock)
            {
                var cmd = new StepOverCmd(GetAndIncTransactionId());
                cmd.Send(_socket);
            }
        }

        internal override void SendStepInto(int identity)
        {
            lock (_socketLock)
            {
                var cmd = new StepIntoCmd(GetAndIncTransactionId());
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// The first resume after connecting sends step_into so the script halts on its first
        /// statement and HandleStepDone reports the entry point; later resumes send run.
        /// </summary>
        internal override void SendResumeThread(int threadId)
        {
            _stoppedForException = false;

            if (_handleEntryPoint)
            {
                _handleEntryPoint = false;
                lock (_socketLock)
                {
                    var cmd = new StepIntoCmd(GetAndIncTransactionId());
                    cmd.Send(_socket);
                }
            }
            else
            {
                lock (_socketLock)
                {
                    var cmd = new RunCmd(GetAndIncTransactionId());
                    cmd.Send(_socket);
                }
            }
        }

        /// <summary>
        /// The completion runs on the reader thread when HandleThreadFrameList handles the answer;
        /// the stack command is sent with -1 as its depth argument.
        /// </summary>
        internal void EnumFrames(int threadId, Action<List<PhpStackFrame>> completion)
        {
            var transactionId = _ids.Allocate();
            lock (_pendingFramesEnum)
            {
                _pendingFramesEnum[transactionId] = new FrameInfo(threadId, completion);
            }

            lock (_socketLock)
            {
                var getStackCommand = new GetStackCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), -1);
                getStackCommand.Send(_socket);
            }
        }

        internal void EnumContextProperties(ContextId context, Action<PhpEvaluationResult[]> completion)
        {
            // used for globals and constants only. We don't want any tracked objects in these containers.
            EnumContextProperties(null, context, completion);
        }

        /// <summary>
        /// With tracked objects present, the locals are fetched first, then the tracked objects,
        /// and the merged array puts tracked objects first: two tracked objects and three locals
        /// give tracked at 0 and 1, locals at 2 to 4.
        /// </summary>
        internal void EnumFrameProperties(PhpStackFrame phpStackFrame, Action<PhpEvaluationResult[]> completion)
        {
            if (TrackingObjects)
            {
                EnumContextProperties(phpStackFrame, ContextId.Locals, (contextPropertiesRes) =>
                {
                    EnumTrackedObjects(phpStackFrame, (trackedObjectsRes) =>
                    {
                        var mergedArr = new PhpEvaluationResult[contextPropertiesRes.Length + trackedObjectsRes.Length];
                        trackedObjectsRes.CopyTo(mergedArr, 0);
                        contextPropertiesRes.CopyTo(mergedArr, trackedObjectsRes.Length);

                        completion(mergedArr);
                    });
                });
            }
            else
            {
                EnumContextProperties(phpStackFrame, ContextId.Locals, completion);
            }
        }

        /// <summary>
        /// Only Locals keep the frame in the pending entry, so HandleEnumProperties can attach it
        /// to the results and add the superglobals and constants containers.
        /// </summary>
        private void EnumContextProperties(PhpStackFrame phpStackFrame, ContextId context, Action<PhpEvaluationResult[]> completion)
        {
            var transactionId = _ids.Allocate();
            lock (_pendingPropertiesEnum)
            {
                _pendingPropertiesEnum[transactionId] = context == ContextId.Locals ? new PropertyInfo(completion, phpStackFrame) : new PropertyInfo(completion);
            }

            lock (_socketLock)
            {
                var usedLevel = phpStackFrame == null ? -1 : phpStackFrame.Level; // In the case of globals or constants we pass -1 to get results from the top of the stack.
                var atom = new GetContextPropertiesCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), usedLevel, context);
                atom.Send(_socket);
            }
        }

        /// <summary>
        /// A socket that is already closed raises SocketException, which is ignored because the
        /// session is ending anyway.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (_socketLock)
                {
                    var cmd = new StopCmd(GetAndIncTransactionId());
                    cmd.Send(_socket);
                }
            }
            catch (SocketException) // well it is what we want
            { }
        }

        /// <summary>
        /// Asks the engine to let the script continue without the debugger, then closes the socket
        /// and raises exit regardless of whether the send worked.
        /// </summary>
        public override void Detach()
        {
            try
            {
                lock (_socketLock)
                {
                    var cmd = new DetachCmd(GetAndIncTransactionId());
                    cmd.Send(_socket);
                }
            }
            catch (SocketException) // well it is what we want
            { }
            DisconnectAndExit();
        }

        /// <summary>
        /// Only a WhenTrue condition is sent to the engine: "$a &gt; 1" becomes "(bool)($a &gt; 1)"
        /// and is then Base64-encoded. WhenChanged conditions stay local. Our breakpoint id goes
        /// into the transaction id so that HandleBreakPointSet can find the breakpoint.
        /// </summary>
        internal override void BindBreakpoint(PhpBreakpoint breakpoint)
        {
            string condition = null;

            if (breakpoint.Condition != null)
            {
                if (breakpoint.ConditionKind == PhpBreakpointConditionKind.WhenTrue)
                {
                    // If a user does not enter (bool) cast, we can loose breakpoints!
                    // Example: we want to 'break when the condition is true' on the condition $a === $b
                    //          since the object identity is not conserved in optimized xdebug it and the request is not accepted, 
                    //          we get unbound breakpoint, which generaly wont be more resolved.
                    condition = "(bool)(" + breakpoint.Condition + ")";
                    condition = EncodeTo64(condition);
                }
            }

            lock (_socketLock)
            {
                var bp = new SetBreakpointCmd(CreateCompoundId(GetAndIncTransactionId(), breakpoint.Id), breakpoint.FunctionName, MapFile(breakpoint.Filename), FileNameEncoding, breakpoint.LineNo, condition, 
                    breakpoint.IsEnabled ? BreakpointState.Enabled : BreakpointState.Disabled, breakpoint.PassCountKind.ToHitCondition(), breakpoint.PassCount, breakpoint.IsInPhar);
                bp.Send(_socket);
            }
        }

        /// <summary>
        /// Selects stdout or stderr redirection in the engine; no reply is awaited.
        /// </summary>
        internal void SetOutputRedirection(StdType type, StdOutputRedirection redirection)
        {
            lock (_socketLock)
            {
                if(type == StdType.Output)
                {
                    var cmd = new StdOutCmd(GetAndIncTransactionId(), redirection);
                    cmd.Send(_socket);
                }
                else
                {
                    var cmd = new StdErrCmd(GetAndIncTransactionId(), redirection);
                    cmd.Send(_socket);
                }
            }
        }

        /// <summary>
        /// Rewrites a path by directory prefix, ignoring case. Going to the debuggee, local
        /// "C:\site" turns "C:\site\index.php" into a shift of 8 and the relative part "index.php",
        /// which is then combined with the remote root. Every mapping is tried in turn on the
        /// current value.
        /// </summary>
        internal string MapFile(string file, bool toDebuggee = true, bool returnLocalPathAsAbsoluteUri = false)
        {
            if (_dirMapping != null)
            {
                // try to match file path to each directory in a mapping
                foreach (var dirMapping in _dirMapping)
                {
                    // we need local path as it points to local machine
                    var sourceStr = toDebuggee ? dirMapping.LocalPath : dirMapping.RemotePath;
                    var targetStr = toDebuggee ? dirMapping.RemotePath : dirMapping.LocalPath;
                    if (file.StartsWith(sourceStr, StringComparison.InvariantCultureIgnoreCase))
                    {
                        int shift = sourceStr.Length;
                        // When the prefix has no trailing backslash and the path is longer, the
                        // separator is skipped too; a path equal to the prefix keeps the shift at
                        // its length.
                        if (file.Length != shift && !sourceStr.EndsWith("\\"))
                        {
                            shift++;
                        }
                        file = Path.Combine(targetStr, file.Substring(shift));
                    }
                }
            }
            // Paths coming back from the debuggee are turned into a local path, or into an
            // absolute URI when asked, which is how _breakpointsMap keys are built.
            return toDebuggee ? file : EnsureLocalPath(file, returnLocalPathAsAbsoluteUri);
        }

        private static string EnsureLocalPath(string path, bool localPathAsAbsoluteUri)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var encodedPath = path.Replace("#", "%23");

            try
            {
                if (encodedPath.StartsWith("/"))
                {
                    encodedPath = "file://" + encodedPath;
                }
                var uri = new Uri(encodedPath);
                if (localPathAsAbsoluteUri)
                {
                    return uri.AbsoluteUri;
                }
                return uri.LocalPath;
            }
            catch (Exception e)
            {
                TrackHelpers.TrackException(e, new Dictionary<string, string>()
                {
                    {"path", path},
                    {"encodedPath", encodedPath}
                });
                throw;
            }
        }

        /// <summary>
        /// resolved_breakpoints makes the engine send breakpoint_resolved notifications, and
        /// notify_ok allows notifications such as error; both kinds are read in
        /// PeekDebugEventHandler.
        /// </summary>
        internal void NegotiateFeatures() // set_debugger_feature
        {
            lock (_socketLock)
            {
                var opt = new FeatureSetCmd(GetAndIncTransactionId(), Features.resolved_breakpoints, 1);
                opt.Send(_socket);

                var notifyOpt = new FeatureSetCmd(GetAndIncTransactionId(), Features.notify_ok, 1);
                notifyOpt.Send(_socket);
            }
        }

        /// <summary>
        /// The answer sets _pageSize through HandleFeatureGet.
        /// </summary>
        private void InitializeConstants()
        {
            lock (_socketLock)
            {
                var cmd = new FeatureGetCmd(GetAndIncTransactionId(), Features.max_children);
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// Sends a pass count to the engine once the breakpoint is bound; the kind and value are
        /// translated first. Always cannot be expressed as an update, so the breakpoint is reset
        /// and bound again without a hit condition.
        /// </summary>
        internal override void SetPassCount(PhpBreakpoint breakpoint, PhpBreakpointPassCountKind kind, uint passCount)
        {
            if(!IsBreakpointBound(breakpoint, out long boundId))
            {
                return;
            }

            TransformPassCount(breakpoint, ref kind, ref passCount);

            if (kind == PhpBreakpointPassCountKind.Always)
            {
                // in this case we need to reset the breakpoint for already initialized passCount
                ResetBreakpoint(breakpoint);
            }
            else
            {
                lock (_socketLock)
                {
                    var bp = new UpdateBreakpointCmd(CreateCompoundId(GetAndIncTransactionId(), breakpoint.Id),
                        boundId, BreakpointState.Unspecified, kind.ToHitCondition(), passCount);
                    bp.Send(_socket);
                }
            }
        }

        /// <summary>
        /// Converts the user's pass count into one the engine can apply, using the engine count and
        /// the client-side delta.
        /// </summary>
        private void TransformPassCount(PhpBreakpoint breakpoint, ref PhpBreakpointPassCountKind kind, ref uint passCount)
        {
            switch (kind)
            {
                case PhpBreakpointPassCountKind.Every:
                    // In case of breaking after every N-th hit, we need to transform to == or %, because 
                    // since xdebug engine does not support resetting of the breakpoint counter,
                    // we need to do the transformation based on the current hit count.
                    var currentHitCount = GetHitCount(breakpoint);
                    // Example with pass count 3, engine count 4 and delta 1: the current hit count
                    // is 5, the next break is due at 6, diff is 1 and calcPassCount is 5. 5 % 3 is
                    // not 0, so the engine is told to break when its own count equals 5. A pass
                    // count of 0 throws DivideByZeroException here.
                    var toBreakNext = ((currentHitCount / passCount) + 1) * passCount;
                    var currentEngineCount = _engineHitCounts[_boundBreakpointIds[breakpoint.Id]];
                    var diff = toBreakNext - currentHitCount;
                    var calcPassCount = (currentEngineCount + diff);

                    if ((calcPassCount % passCount) == 0)
                    {
                        // kind and passCount stay unchanged, the engine breaks on every N-th hit by itself.
                    }
                    else
                    {
                        kind = PhpBreakpointPassCountKind.WhenEqual;
                        // we need to also transform the hit count to the first possible == hit count, so the UI display is correct.
                        passCount = calcPassCount;
                    }
                    break;
                case PhpBreakpointPassCountKind.WhenEqual:
                    // in this case we need to transform the hit count to compensate the meanwhile made hits by conditional breakpoints with xdebug engine count, 
                    // but UPDATE only when there are any delta countings made. Otherwise the hit count is specified by the user and preserved.
                    passCount = passCount - _hitCountDelta[breakpoint.Id];
                    break;
                case PhpBreakpointPassCountKind.WhenEqualOrGreater:
                    // in this case we need to transform the hit count to compensate the meanwhile made hits by conditional breakpoints with xdebug engine count, 
                    // but UPDATE only when there are any delta countings made. Otherwise the hit count is specified by the user and preserved.
                    passCount = passCount - _hitCountDelta[breakpoint.Id];
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// An unbound breakpoint returns without calling the completion; otherwise
        /// HandleBreakpointGet completes it with the engine's data for the bound id.
        /// </summary>
        internal override void GetBreakpoint(PhpBreakpoint breakpoint, Action<PhpBreakpointInfo> completion)
        {
            if (!IsBreakpointBound(breakpoint, out long boundBreakpointId))
            {
                return;
            }
            var transactionId = _ids.Allocate();
            lock (_pendingGetBreakpoint)
            {
                _pendingGetBreakpoint[transactionId] = new BreakpointGetInfo(completion, breakpoint.Id);
            }

            lock (_socketLock)
            {
                var cmd = new GetBreakpointCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), boundBreakpointId);
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// A null frame reads from the superglobals context at level -1; otherwise the frame's
        /// level is used with no context.
        /// </summary>
        internal void GetPropertyValue(string propertyName, long size, PhpStackFrame frame, Action<string> completion)
        {
            var transactionId = _ids.Allocate();
            lock (_pendingGetValueProperty)
            {
                _pendingGetValueProperty[transactionId] = new PropertyGetValueInfo(completion, propertyName, frame);
            }

            lock (_socketLock)
            {
                // arguments for superglobals - Level = -1, Context = ContextId.Superglobals
                var cmd = frame != null ? 
                    new GetPropertyValueCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), propertyName, size, frame.Level, ContextId.None) :
                    new GetPropertyValueCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), propertyName, size, -1, ContextId.Superglobals);
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// The expression is converted to a property name where possible and otherwise sent as is;
        /// the pending entry keeps the original text, which HandleGetProperty uses as the result's
        /// name.
        /// </summary>
        internal void GetProperty(string propertyName, PhpStackFrame frame, Action<PhpEvaluationResult> completion, int page = -1)
        {
            if(!new PhpExpressionInfo(propertyName).TryConvertToPropertyName(out string propName))
            {
                propName = propertyName;
            }

            if(CheckSyntheticFrame(propertyName, frame, completion))
            {
                return;
            }

            var transactionId = _ids.Allocate();
            lock (_pendingGetProperty)
            {
                _pendingGetProperty[transactionId] = new PropertyGetInfo(completion, propertyName, frame);
            }

            lock (_socketLock)
            {
                // Xdebug docs: If a property is being requested and there is no matching property, a property not set: code 206 is returned.
                // arguments for superglobals - Level = -1, Context = ContextId.Superglobals
                var cmd = frame != null ?
                    new GetPropertyCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), propName, frame.Level, ContextId.None, page) :
                    new GetPropertyCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), propName, -1, ContextId.Superglobals, page);
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// Completes at once with a cannot-evaluate result for synthetic frames and returns true,
        /// so the caller sends nothing.
        /// </summary>
        private bool CheckSyntheticFrame(string propertyName, PhpStackFrame frame, Action<PhpEvaluationResult> completion)
        {
            if (frame != null && frame.IsSynthetic)
            {
                // If the state has broke on a fatal error, we can't call any method in following state (this state is not resumable)
                // In the scenario: Uncaught Exception when code is running from entry-point,
                // the engine removes frames and breaks after the first frame on top-level. We change main frame name to 'Main' and wait.
                // The only way to evaluate things is in the ROT UI of the debugger.
                var result = new PhpEvaluationResult(this, ResourceStrings.CannotEvaluateDueFatalError, propertyName, frame);
                completion(result);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Assigns through an expression such as "$obj-&gt;secret = 5", which is verified, wrapped
        /// in eval and evaluated in the given frame; completion gets true when the result has no
        /// exception text, and false if the helper class could not be introduced.
        /// </summary>
        internal void SetPrivateProperty(string fullPropertyName, string data, PhpStackFrame frame, Action<bool> completion)
        {
            EnsureDebuggerHelperClassAndRun(() =>
            {
                var expression = fullPropertyName + " = " + data;

                if (VerifyAndTransformExpression(expression, frame, (res) => completion(string.IsNullOrEmpty(res.ExceptionText)), expression, false, out string modifiedExpression))
                {
                    EvaluateTextInternal(
                        "eval(" +
                        Utils.ValueToString(modifiedExpression) + ");",
                        frame,
                        (result) => completion(string.IsNullOrEmpty(result.ExceptionText)));
                }
            }, (ex) => completion(false));
        }

        /// <summary>
        /// The new value is sent Base64-encoded; a null frame targets the superglobals context at
        /// level -1.
        /// </summary>
        internal void SetProperty(string propertyName, string data, PhpStackFrame frame, Action<bool> completion)
        {
            var transactionId = _ids.Allocate();
            lock (_pendingSetProperty)
            {
                _pendingSetProperty[transactionId] = new PropertySetInfo(completion, propertyName, frame);
            }

            lock (_socketLock)
            {
                var cmd = frame != null ?
                    new SetPropertyCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), propertyName, EncodeTo64(data), frame.Level, ContextId.None) :
                    new SetPropertyCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), propertyName, EncodeTo64(data), -1, ContextId.Superglobals);
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// executeId is the callback id, so the answer completes the pending evaluation entry that
        /// EvaluateTextInternal created.
        /// </summary>
        private void GetExecutableLines(int executeId, int depth)
        {
            lock (_socketLock)
            {
                var cmd = new GetExecutableLinesCmd(CreateCompoundId(GetAndIncTransactionId(), executeId), depth);
                cmd.Send(_socket);
            }
        }
        /// <summary>
        /// An unknown id completes at once with a "does not exists." result. A known one evaluates
        /// the helper's lookup code on the top frame and carries the expression and object id into
        /// the result.
        /// </summary>
        private void EvaluateObjectIdExpression(string expression, long objectId, PhpStackFrame frame, Action<PhpEvaluationResult> completion, int page = -1)
        {
            if (!_objectIds.TryGetValue(objectId, out long splObjectId))
            {
                completion(new PhpEvaluationResult(this, expression + " does not exists.", expression, frame));
                return;
            }

            var topFrame = GetCurrentTopStackFrame();
            EvaluateTextInternal(PhpDebuggerTools.GetTrackedObjectCode(splObjectId), topFrame, (result) => completion(result), expression, objectId, page);
        }

        internal void EvaluateText(string text, PhpStackFrame frame, Action<PhpEvaluationResult> completion, int page = -1, bool saveEvalResult = false)
        {
            // A whole expression that is just an object id reference, such as the "$1" form
            // EnumTrackedObjects builds, goes straight to the helper lookup.
            if (CommonUtils.IsObjectIdExpression(text.AsSpan(), out long objId))
            {
                EvaluateObjectIdExpression(text, objId, frame, completion, page);
                return;
            }

            var wrongIDS = new List<long>();
            var expr = new CommonUtils.ObjectIDExpressionResolver(text);
            // Object id references inside a larger expression are replaced with helper lookup
            // code; unknown ids collect in wrongIDS, so ids 4 and 7 both unknown produce "$4, $7
            // do not exist." and nothing is evaluated.
            if (expr.ReplaceObjectIdExpression((objectID) =>
             {
                 if (!_objectIds.TryGetValue(objectID, out long splObjectId))
                 {
                     wrongIDS.Add(objectID);
                     return string.Empty;
                 }
                 return PhpDebuggerTools.GetTrackedObjectCode(splObjectId);
             }, out string newExpression))
            {
                if (wrongIDS.Count != 0)
                {
                    if (wrongIDS.Count == 1)
                    {
                        completion(new PhpEvaluationResult(this, $"${wrongIDS.First()} does not exists.", text, frame));
                    }
                    else
                    {
                        completion(new PhpEvaluationResult(this, $"{string.Join(", ", wrongIDS.Select(id => $"${id}"))} do not exist.", text, frame));
                    }
                    return;
                }

                EnsureDebuggerHelperClassAndRun(() =>
                {
                    if (VerifyAndTransformExpression(text, frame, completion, newExpression, saveEvalResult, out string modifiedExpression))
                    {
                        var topFrame = GetCurrentTopStackFrame();
                        // Expressions rewritten to use object ids run on the top frame; plain
                        // expressions below run on the frame the caller passed.
                        EvaluateTextInternal(modifiedExpression, topFrame, (result) => completion(result), text, page: page);
                    }
                }, completion);
            }
            else
            {
                EnsureDebuggerHelperClassAndRun(() =>
                {
                    if (VerifyAndTransformExpression(text, frame, completion, text, saveEvalResult, out string modifiedExpression))
                    {
                        EvaluateTextInternal(modifiedExpression, frame, (result) => completion(result), text, page: page);
                    }
                }, completion);
            }
        }

        /// <summary>
        /// Rejects invalid or incomplete expressions with an error completion and returns false.
        /// Otherwise member access is rewritten to function calls, the result is wrapped in
        /// try/catch returning RenviliaEvalError, and the whole is embedded in eval. The frame must
        /// not be null, because it is used first to replace a cached expression.
        /// </summary>
        private bool VerifyAndTransformExpression(string originalExpression, PhpStackFrame frame, Action<PhpEvaluationResult> completion,
            string newExpression,   // expression we want to evaluate later
            bool saveEvalResult, out string modifiedText)      
        {
            frame.ReplaceCachedExpression(ref newExpression);
            var exprInfo = new PhpExpressionInfo(newExpression);
            modifiedText = originalExpression;
            if (!exprInfo.IsValid)
            {
                var invalidRes = new PhpEvaluationResult(this, "Expression is not valid", originalExpression, frame);
                completion(invalidRes);
                return false;
            }
            if (exprInfo.EndExpected)
            {
                var incomplete = new PhpEvaluationResult(this, "End of expression expected", originalExpression, frame);
                completion(incomplete);
                return false;
            }
            var transformedExpression = exprInfo.TransformMemberAccessToFunctionCalls();
            var wrappedEval = "try { return " + transformedExpression + "; }catch (Throwable $t){ return new RenviliaEvalError($t->getMessage());}catch (Exception $e){ return new RenviliaEvalError($e->getMessage());}";
            var prefix = string.Empty;
            // Only for saved evaluations with side effects: the expression is cached on the frame
            // and the result is assigned to the helper's static field, so it is not run a second
            // time.
            if (saveEvalResult && exprInfo.HasSideEfects)
            {
                // cache the expression
                frame.SetCachedExpression(newExpression);
                // cache the result
                prefix = "_RenviliaDebuggerTools::$ec = ";
            }
            modifiedText = prefix + "eval(" + Utils.ValueToString(wrappedEval) + ");";
            return true;
        }

        /// <summary>
        /// Evaluates text and calls callback method when the evaluation is done. Callback purpose is to deliver PhpEvaluationResult to the VS Debugger.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="frame"></param>
        /// <param name="completion"></param>
        private void EvaluateTextInternal(string text, PhpStackFrame frame, Action<PhpEvaluationResult> completion, string explicitName = null, long? objectId = null, int page = -1)
        {
            var transactionId = _ids.Allocate();
            if (CheckSyntheticFrame(explicitName ?? text, frame, completion))
            {
                return;
            }

            lock (_pendingEvaluations)
            {
                _pendingEvaluations[transactionId] = new CompletionInfo(completion, explicitName ?? text, objectId, frame);
            }
            // get executeable lines; -- in response we get tree of executeable lines fro current 'locals' scope
            if (string.Equals(text, ".get_executable_lines", StringComparison.OrdinalIgnoreCase))
            {
                GetExecutableLines(transactionId, frame.Level);
                return;
            }

            // We do not support getting property at non-top stack frame
            if (frame != null && !frame.IsTopLevel)
            {
                var result = new PhpEvaluationResult(this, "Expression evaluation is supported only on top-level stack frame.", text, frame);
                completion(result);
                return;
            }

            lock (_socketLock)
            {
                // The eval text travels Base64-encoded; page selects the page of children to
                // return.
                var cmd = new EvalCmd(CreateCompoundId(GetAndIncTransactionId(), transactionId), EncodeTo64(text), page);
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// A reset removes the breakpoint from the engine with the "r" flag and marks it pending,
        /// so IsBreakpointBound is false until HandleBreakPointSet stores the new engine id, whose
        /// hit count starts at 0.
        /// </summary>
        internal override void ResetBreakpoint(PhpBreakpoint breakpoint)
        {
            if (!IsBreakpointBound(breakpoint, out long boundBreakpointId))
            {
                return;
            }
            RemoveBreakpoint(breakpoint, true);
            _boundBreakpointIds[breakpoint.Id] = BreakpointResetPending;
            BindBreakpoint(breakpoint);
        }

        internal override void EnableBreakPoint(PhpBreakpoint breakpoint)
        {
            if (!IsBreakpointBound(breakpoint, out long boundBreakpointId))
            {
                return;
            }
            lock (_socketLock)
            {
                // The "e" and "d" prefixes do not change routing, because breakpoint_update
                // answers are ignored; the hit condition is sent as None with value 0.
                var cmd = new UpdateBreakpointCmd(CreateCompoundId("e" + GetAndIncTransactionId(), breakpoint.Id),
                    boundBreakpointId, BreakpointState.Enabled, HitCondition.None, 0);
                cmd.Send(_socket);
            }
        }

        internal override void DisableBreakPoint(PhpBreakpoint breakpoint)
        {
            if (!IsBreakpointBound(breakpoint, out long boundBreakpointId))
            {
                return;
            }

            lock (_socketLock)
            {
                var cmd = new UpdateBreakpointCmd(CreateCompoundId("d" + GetAndIncTransactionId(), breakpoint.Id),
                    boundBreakpointId, BreakpointState.Disabled, HitCondition.None, 0);
                cmd.Send(_socket);
            }
        }

        /// <summary>
        /// Creates the client-side delta entry that HandleStepDone, GetHitCount and
        /// TransformPassCount index without checking.
        /// </summary>
        internal override void AddAlreadyExistingBreakPoint(PhpBreakpoint breakpoint)
        {
            _hitCountDelta[breakpoint.Id] = 0;
            base.AddAlreadyExistingBreakPoint(breakpoint);
        }

        internal override void RemoveBreakpoint(PhpBreakpoint breakpoint)
        {
            RemoveBreakpoint(breakpoint, false);
        }

        private void RemoveBreakpoint(PhpBreakpoint breakpoint, bool reset)
        {
            if (!IsBreakpointBound(breakpoint, out long boundBreakpointId))
            {
                return;
            }

            // The "r" prefix tells HandleBreakpointRemoved to keep the breakpoint registered;
            // without it the breakpoint is dropped from all maps when the engine confirms.
            var transactionId = (reset ? "r" : string.Empty) + CreateCompoundId(GetAndIncTransactionId(), breakpoint.Id);
            var socket = _socket;
            // Nothing is sent when the socket is gone, so the maps keep the breakpoint in that
            // case.
            if (socket != null && socket.Connected)
            {
                lock (_socketLock)
                {
                    var cmd = new RemoveBreakpointCmd(transactionId, boundBreakpointId);
                    cmd.Send(_socket);
                }
            }
        }

        private bool IsBreakpointBound(PhpBreakpoint breakpoint, out long boundBreakpointId)
        {
            // Bound means an engine id is known and is not the reset sentinel.
            return _boundBreakpointIds.TryGetValue(breakpoint.Id, out boundBreakpointId) && boundBreakpointId != BreakpointResetPending;
        }

        private string GetAndIncTransactionId()
        {
            // Post-increment: the first id is "0", then "1", and so on.
            return _transationCounter++.ToString();
        }

        #endregion

        protected override void OnStepComplete(ThreadEventArgs e)
        {
            base.OnStepComplete(e);
        }

        /// <summary>
        /// A hit implies the breakpoint is bound, so the bind event is raised first if it has not
        /// been raised yet.
        /// </summary>
        protected override void OnBreakpointHit(BreakpointHitEventArgs e)
        {
            // since this breakpoint hit is already resolved by resolve event on xdebug layer, just transfer the resolve event to the VSPhpDebugger
            OnBreakpointResolved(e.Breakpoint);
            base.OnBreakpointHit(e);

            
        }

        protected override void OnExceptionRaised(ExceptionRaisedEventArgs e)
        {
            // The exception event carries the frames loaded at this stop as its stack trace.
            e.Exception.StackTrace = _thread.Frames;
            base.OnExceptionRaised(e);
        }

        protected override void OnAsyncBreakComplete(ThreadEventArgs e)
        {
            base.OnAsyncBreakComplete(e);
        }

        protected override void OnEntryPoint(ThreadEventArgs e)
        {
            base.OnEntryPoint(e);
        }

        /// <summary>
        /// Only remote sessions that are still running are killed here.
        /// </summary>
        public override void Close()
        {
            if (IsRemote && !HasExited)
            {
                Process.Kill();
            }
        }

        /// <summary>
        /// First frame of the main thread, or null before a thread or frames exist.
        /// </summary>
        private PhpStackFrame GetCurrentTopStackFrame()
        {
            PhpStackFrame result = null;
            if (_thread != null && _thread.Frames != null)
            {
                result = _thread.Frames.FirstOrDefault();
            }
            return result;
        }

        #region PHP implementation of tracking objects by ids i.e. debug spl object storage
        //debug spl storage id is class prefix and $tracked_id. When evaluating $storage->containsObject($tracked_id) we get the wanted result for id.
        //Class_Helper is evaluated at first time the object is created either by our expression or by user input. It is stored in globals.
        //Reason for globals:
        // There is no way to pass reference in child client, it is always 'only' 'value'. The object is passed in string by its php_ID, which
        // due to troubles in evaluating $variable->id is transformed to spl_object_id == splId. The $tracked_id index is created and new storage obect is stored in $second_child storae 
        // at index $tracked_id. Both storages are evaluated. It gives current $tracked_id as result. It then deletes the $tracked_id from both Helper_storages.

        /// <summary>Indicates if process can track objects.</summary>
        public bool TrackingObjects => _objectIds.Count > 0;

        /// <summary>
        /// Version(7, 4) has no build part, so 7.4.0 compares as greater and passes, while 7.3.x
        /// fails.
        /// </summary>
        public bool CanTrackObjects => _phpVersion >= new Version(7, 4);
        #endregion

        /// <summary>
        /// splId stays -1 when the text is not an object id expression, and becomes 0 when the id
        /// is not tracked.
        /// </summary>
        public bool IsValidObjectIdExpression(string expression, out long splId)
        {
            splId = -1;
            return CommonUtils.IsObjectIdExpression(expression.AsSpan(), out long objectId) && _objectIds.TryGetValue(objectId, out splId);
        }

        /// <summary>
        /// Sends one evaluation per tracked object, then pumps messages until every result has been
        /// added; the results follow the dictionary's enumeration order.
        /// </summary>
        public void EnumTrackedObjects(PhpStackFrame phpStackFrame, Action<PhpEvaluationResult[]> completion)
        {
            var res = new List<PhpEvaluationResult>();

            int trackedObjectsCount = _objectIds.Count;
            foreach (var objId in _objectIds)
            {
                EvaluateObjectIdExpression("$" + objId.Key, objId.Key, phpStackFrame, (result) => res.Add(result));
            }

            PeekDebugEventHandler((response) => res.Count == trackedObjectsCount);
            completion(res.ToArray());
        }

        /// <summary>
        /// The first call evaluates the helper class code on the top frame and runs successAction
        /// from its completion only when there is no exception text; otherwise failedAction gets
        /// the result, which may be null. Later calls run successAction at once.
        /// </summary>
        private void EnsureDebuggerHelperClassAndRun(Action successAction, Action<PhpEvaluationResult> failedAction)
        {
            if (!_helperClassIntroduced)
            {
                Action<PhpEvaluationResult> eid = (result) =>
                {
                    if (result != null && string.IsNullOrEmpty(result.ExceptionText))
                    {
                        _helperClassIntroduced = true;
                        successAction();
                    }
                    else
                        failedAction(result);
                };
                EvaluateTextInternal(PhpDebuggerTools.GetDebuggerClassCode(), GetCurrentTopStackFrame(), eid);
                return;
            }
            successAction();
        }

        /// <summary>
        /// Creates objectId identifier, so the user may use the objectId identifier in the expressions to easily track any single object.
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="completion"></param>
        public void CreateObjectId(string objectName, Action<int?> completion)
        {
            EnsureDebuggerHelperClassAndRun(() =>
            {
                // all calling operations require to use completion action to call back and work atomically.
                // therefore getting-and-incrementing is thread-safe
                var nextObjectId = _nextObjectId++;
                EvaluateText(PhpDebuggerTools.CreateTrackedObjectCode(objectName), GetCurrentTopStackFrame(), (result) =>
                {
                    if (!string.IsNullOrEmpty(result.ExceptionText))
                    {
                        completion(null);
                        return;
                    }
                    if (!long.TryParse(result.GetStringRepr(false, false), out long splObjectId))
                    {
                        completion(null);
                        return;
                    }
                    _objectIds.TryAdd(nextObjectId, splObjectId);
                    completion(nextObjectId);
                });
            }, (exceptionResult) => completion(null));

            Telemetry.TrackEvent("CreateObjectId", new Dictionary<string, string>()
            {
                { "objectName", objectName }
            });
        }

        /// <summary>
        /// Destroys objectId identifier, so the evaluations by ID are not accessible and all the childrent element tracking
        /// is now impossible in the UI.
        /// </summary>
        /// <param name="objectId"></param>
        public void DestroyObjectId(long objectId)
        {
            if (!_objectIds.TryGetValue(objectId, out long splObjectId))
            {
                return;
            }
            EvaluateTextInternal(PhpDebuggerTools.DeleteTrackedObjectCode(splObjectId), GetCurrentTopStackFrame(), (result) =>
            {
                _objectIds.TryRemove(objectId, out long _);
            });
        }

        /// <summary>
        /// Maps an engine path back to a local absolute URI with the line number; breakpoints in
        /// _breakpointsMap are keyed the same way.
        /// </summary>
        private SourceLocation GetMappedSourceLocation(string unmappedPath, uint lineNumber) =>
            new SourceLocation(MapFile(unmappedPath, toDebuggee: false, returnLocalPathAsAbsoluteUri: true), lineNumber);

        /// <summary>Evaluates PHP expression and returns a stringified result.</summary>
        /// <param name="expression"></param>
        /// <param name="timeout">The amount of time to wait before returning <c>null</c> from the method.</param>
        /// <param name="cancellationToken">The cancelation of the method.</param>
        /// <returns>The string representation on which the PHP code transforms the result.</returns>
        /// <remarks>
        /// PHP code is expected to handle the transformations and evaluations of the result. It must return a string that can be replaced directly inside the XAML templates.
        /// All errors are eaten and <c>null</c> is returned.
        /// </remarks>
        public async Task<string> EvaluateExpressionAsync(string expression, TimeSpan timeout = default, CancellationToken cancellationToken = default)
        {
            var tcs = new TaskCompletionSource<string>();
            // With no timeout only the caller's token applies; otherwise a timeout source is
            // linked with it, and whichever fires first completes the task with null.
            var tok = (timeout == default)
                ? cancellationToken
                : CancellationTokenSource.CreateLinkedTokenSource(new CancellationTokenSource(timeout).Token, cancellationToken).Token;

            // Reads the value through property_get on the top frame rather than eval; an error
            // result or a null result yields null.
            GetProperty(expression, GetCurrentTopStackFrame(), (result) =>
            {
                if (result == null || !string.IsNullOrEmpty(result.ExceptionText))
                {
                    tcs.TrySetResult(null);
                }
                else
                {
                    tcs.TrySetResult(result.StringRepr);
                }
            });

            using (tok.Register(() => tcs.TrySetResult(null)))
            {
                // TrySetResult ignores a reply that arrives after the timeout or cancellation has
                // already completed the task with null.
                return await tcs.Task;
            }
        }

        /// <summary>
        /// Pending evaluation data: the completion, the name results are reported under, an
        /// optional tracked object id, and the frame.
        /// </summary>
        class CompletionInfo
        {
            public readonly Action<PhpEvaluationResult> Completion;
            public readonly string Expression;
            public readonly long? ObjectId;
            public readonly PhpStackFrame Frame;

            public CompletionInfo(Action<PhpEvaluationResult> completion, string expression, long? objectId, PhpStackFrame frame)
            {
                Completion = completion;
                Expression = expression;
                ObjectId = objectId;
                Frame = frame;
            }
        }

        /// <summary>
        /// Pending SetProperty data; HandleSetProperty reads only the completion.
        /// </summary>
        class PropertySetInfo
        {
            public readonly Action<bool> Completion;
            public readonly string Name;
            public readonly PhpStackFrame Frame;

            public PropertySetInfo(Action<bool> completion, string text, PhpStackFrame frame)
            {
                Completion = completion;
                Name = text;
                Frame = frame;
            }
        }

        /// <summary>
        /// Pending EnumFrames data; HandleThreadFrameList reads only the completion.
        /// </summary>
        class FrameInfo
        {
            public readonly Action<List<PhpStackFrame>> Completion;
            public readonly int ThreadId;

            public FrameInfo(int threadId, Action<List<PhpStackFrame>> completion)
            {
                Completion = completion;
                ThreadId = threadId;
            }
        }

        /// <summary>
        /// Pending context enumeration data; the frame is null for contexts other than Locals.
        /// </summary>
        class PropertyInfo
        {
            public readonly Action<PhpEvaluationResult[]> Completion;
            public readonly PhpStackFrame Frame;

            public PropertyInfo(Action<PhpEvaluationResult[]> completion, PhpStackFrame frame)
            {
                Completion = completion;
                Frame = frame;
            }

            public PropertyInfo(Action<PhpEvaluationResult[]> completion)
            {
                Completion = completion;
                Frame = null;
            }
        }

        /// <summary>
        /// Pending GetProperty data; the property text becomes the result's full and displayed
        /// name.
        /// </summary>
        class PropertyGetInfo
        {
            public readonly Action<PhpEvaluationResult> Completion;
            public readonly string Property;
            public readonly PhpStackFrame Frame;

            public PropertyGetInfo(Action<PhpEvaluationResult> completion, string property, PhpStackFrame frame)
            {
                Completion = completion;
                Property = property;
                Frame = frame;
            }
        }

        /// <summary>
        /// Pending GetPropertyValue data; HandleGetPropertyValue reads only the completion.
        /// </summary>
        class PropertyGetValueInfo
        {
            public readonly Action<string> Completion;
            public readonly string Property;
            public readonly PhpStackFrame Frame;
            public PropertyGetValueInfo(Action<string> completion, string property, PhpStackFrame frame)
            {
                Completion = completion;
                Property = property;
                Frame = frame;
            }
        }

        /// <summary>
        /// Pending GetBreakpoint data holding our breakpoint id alongside the completion.
        /// </summary>
        class BreakpointGetInfo
        {
            public readonly Action<PhpBreakpointInfo> Completion;
            public readonly long BreakPointId;
            public BreakpointGetInfo(Action<PhpBreakpointInfo> completion, long breakpointId)
            {
                Completion = completion;
                BreakPointId = breakpointId;
            }
        }
    }
}
