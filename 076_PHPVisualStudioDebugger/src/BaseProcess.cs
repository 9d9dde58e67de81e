/*
 * Forms the shared base of a debugged PHP process. It binds to an operating-system process,
 * signals when attachment has happened, and raises debugger events through protected helpers. It
 * also keeps breakpoints in three dictionaries: by id, by source location and by function name.
 * Subclasses supply the protocol commands through the abstract members. Callers must call Attach,
 * or have Connected called, before WaitForAttach can return true early. The static TryAttach
 * methods build a PhpProcess and turn an AttachException into a ConnErrorMessages result instead
 * of letting it propagate.
 */
using Microsoft.VisualStudio.Threading;
using PHP.Debugger.Protocols;
using PHP.Debugger.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace PHP.VisualStudio.Debugger
{
    internal abstract class BaseProcess : IPhpProcess, IDebugConnector
    {
        /// <summary>
        /// Dictionary key for code breakpoints: a file held as a Uri plus a one-based line number.
        /// Two locations are equal when both parts match.
        /// </summary>
        [Serializable]
        protected struct SourceLocation
        {
            #region Constructors & Validation

            /// <summary>
            /// Validation runs before the Uri is built, so null or empty paths fail with argument
            /// exceptions rather than a Uri error. An absolute path such as C:\site\index.php
            /// becomes a file Uri, while a relative string makes the Uri constructor throw
            /// UriFormatException.
            /// </summary>
            public SourceLocation(string path, uint lineNumber)
            {
                ValidateLocation(path, lineNumber);
                this.Path = new Uri(path);
                this.LineNumber = lineNumber;
            }


            private static void ValidateLocation(string fileName, uint lineNumber)
            {
                if (fileName == null)
                {
                    throw new ArgumentNullException(nameof(fileName));
                }
                if (fileName.Length == 0)
                {
                    throw new ArgumentException("empty", nameof(fileName));
                }
                if (lineNumber < 1)
                {
                    new ArgumentOutOfRangeException(nameof(lineNumber), string.Format("'{0}' must be greater than or equal to 1. '{1}' given.", nameof(lineNumber), lineNumber));
                }
            }

            #endregion

            public Uri Path { get; }
            public uint LineNumber { get; }

            /// <summary>
            /// Compares the paths with Uri equality, not by reference, and agrees with Equals, so
            /// the dictionary lookups and these operators give the same answer.
            /// </summary>
            public static bool operator ==(SourceLocation left, SourceLocation right)
            {
                return left.Path == right.Path && left.LineNumber == right.LineNumber;
            }

            public static bool operator !=(SourceLocation left, SourceLocation right)
            {
                return left.Path != right.Path || left.LineNumber != right.LineNumber;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is SourceLocation))
                {
                    return false;
                }
                var other = (SourceLocation)obj;
                return other.Path == this.Path && other.LineNumber == this.LineNumber;
            }

            public override int GetHashCode()
            {
                return (int)((LineNumber << 16) ^ Path.GetHashCode());
            }

            /// <summary>
            /// The null-conditional keeps ToString working on a default-constructed struct whose
            /// Path is null.
            /// </summary>
            public override string ToString() => $"({Path?.ToString()},{LineNumber.ToString()})";
        }

        #region Fields

        /// <summary>
        /// Starts unset. It is set by Attach(int), Connected and the exit handler, which releases
        /// any caller blocked in WaitForAttach.
        /// </summary>
        private readonly ManualResetEvent _attachEvent = new ManualResetEvent(false);
        /// <summary>
        /// Milliseconds, so WaitForAttach gives up after 20 seconds.
        /// </summary>
        public const int WaitForAttachTimeout = 20000;

        /// <summary>
        /// Code breakpoints keyed by file and line. A later breakpoint at the same location
        /// replaces the earlier entry here, but both stay in _breakpoints under their own ids.
        /// </summary>
        protected readonly Dictionary<SourceLocation, PhpBreakpoint> _breakpointsMap = new Dictionary<SourceLocation, PhpBreakpoint>();
        /// <summary>
        /// Function breakpoints keyed by function name, with the same last-one-wins rule for
        /// duplicate names.
        /// </summary>
        protected readonly Dictionary<string, PhpBreakpoint> _funcBreakpoints = new Dictionary<string, PhpBreakpoint>();

        //! Contains all breakpoints, not only cs and func breakpoints
        protected readonly Dictionary<long, PhpBreakpoint> _breakpoints = new Dictionary<long, PhpBreakpoint>();
        /// <summary>
        /// Incremented once per AddBreakPoint. The value before the increment is passed to the new
        /// breakpoint, so the first one gets 0 and the counter moves to 1.
        /// </summary>
        protected int _breakpointCounter;

        private readonly Guid _processGuid = Guid.NewGuid();
        private Process _process;
        /// <summary>
        /// Guards _process_Exited so ProcessExited is raised at most once, even if the Exited event
        /// fires more than once.
        /// </summary>
        private bool _sentExited;

        #endregion

        #region Abstract

        public abstract bool IsRemote { get; }
        public abstract string GetIdeKey();
        public abstract bool CanBeRemoved();
        public abstract void ResumeFromLaunch();
        public abstract void Break();
        public abstract void Close();
        public abstract void Detach();
        public abstract void SetExceptionInfo(PhpExceptionInfo breakOn);
        public abstract void SetDefaultExceptionTreatment(ExceptionHitTreatment treatment);
        public abstract void Resume();
        public abstract void Terminate(bool killProcess);
        internal abstract void Unregister();
        internal abstract void ResetBreakpoint(PhpBreakpoint breakpoint);
        internal abstract void GetBreakpoint(PhpBreakpoint breakpoint, Action<PhpBreakpointInfo> completion);
        internal abstract void BindBreakpoint(PhpBreakpoint phpBreakpoint);
        internal abstract void EnableBreakPoint(PhpBreakpoint phpBreakpoint);
        internal abstract void DisableBreakPoint(PhpBreakpoint phpBreakpoint);
        internal abstract void SetPassCount(PhpBreakpoint phpBreakpoint, PhpBreakpointPassCountKind kind, uint passCount);
        internal abstract uint GetHitCount(PhpBreakpoint breakpoint);
        internal abstract void SetHitCount(PhpBreakpoint breakpoint, uint hitCount);
        internal abstract void SendStepOut(int identity);
        internal abstract void SendStepOver(int identity);
        internal abstract void SendStepInto(int identity);
        internal abstract void SendResumeThread(int threadId);
        internal abstract void RemoveBreakpoint(PhpBreakpoint unboundBreakpoint);
        #endregion

        #region Properties

        /// <summary>
        /// True as soon as either Attach overload has stored a Process object.
        /// </summary>
        protected bool IsAttached => _process != null;

        /// <summary>
        /// Reads from _process directly, so it needs a prior Attach; before that _process is null.
        /// </summary>
        public int Id => _process.Id;

        public virtual string Title => "php";

        public Guid ProcessGuid => _processGuid;

        public Process Process => _process;

        /// <summary>
        /// Reports true when nothing is attached yet, as well as after the attached process has
        /// ended.
        /// </summary>
        public bool HasExited => _process == null || _process.HasExited;

        /// <summary>
        /// Returns true if the attach event was set within the timeout, and false after 20 seconds
        /// without it.
        /// </summary>
        public bool WaitForAttach()
        {
            return _attachEvent.WaitOne(WaitForAttachTimeout);
        }

        public Guid GetGuid() => ProcessGuid;

        #endregion

        #region Attach, Detach

        /// <summary>
        /// The base version ignores its arguments, releases WaitForAttach and accepts the
        /// connection by returning true. Subclasses can override it to inspect the connection.
        /// </summary>
        public virtual bool Connected(int pid, string fileUri, Version phpVersion, System.Net.Sockets.Socket socket)
        {
            _attachEvent.Set(); // set regardless
            return true;
        }

        /// <summary>
        /// Calls to this method are omitted unless the DEBUG symbol is defined.
        /// </summary>
        [Conditional("DEBUG")]
        protected void DebugWriteCommand(string commandName)
        {
        }

        #endregion

        #region Breakpoint Creation

        /// <summary>
        /// Builds a new breakpoint with the next counter value, then registers it with the same
        /// code path used for breakpoints created elsewhere.
        /// </summary>
        public virtual PhpBreakpoint AddBreakPoint(string functionName, string filename, uint lineNo, bool enabled, string condition = "", PhpBreakpointConditionKind conditionKind = PhpBreakpointConditionKind.Always, PhpBreakpointPassCountKind passCountKind = PhpBreakpointPassCountKind.Always, uint passCount = 0, bool isInPhar = false)
        {
            var bpc = this._breakpointCounter++;
            var breakpoint = new PhpBreakpoint(this, functionName, filename, lineNo, enabled, condition, conditionKind, passCountKind, passCount, bpc, isInPhar);
            AddAlreadyExistingBreakPoint(breakpoint);
            return breakpoint;
        }

        /// <summary>
        /// Registers the breakpoint by id first. Then, depending on its location kind, it adds the
        /// breakpoint to the location map or the function map. Code breakpoints go through
        /// SourceLocation, so an empty or null Filename throws here.
        /// </summary>
        internal virtual void AddAlreadyExistingBreakPoint(PhpBreakpoint breakpoint)
        {
            _breakpoints[breakpoint.Id] = breakpoint;
            if (breakpoint.LocationKind == PhpBreakpointLocationKind.Code)
            {
                SourceLocation loc = new SourceLocation(breakpoint.Filename, breakpoint.LineNo);
                _breakpointsMap[loc] = breakpoint;
            }
            else if (breakpoint.LocationKind == PhpBreakpointLocationKind.Function)
            {
                _funcBreakpoints[breakpoint.FunctionName] = breakpoint;
            }
        }
        #endregion

        #region Attaching & Detaching

        /// <summary>
        /// EnableRaisingEvents must be turned on for Process.Exited to fire for a process looked up
        /// by id. This overload also signals the attach event. GetProcessById throws if no process
        /// has that id.
        /// </summary>
        protected void Attach(int pid)
        {
            _process = Process.GetProcessById(pid);
            _process.EnableRaisingEvents = true;
            _process.Exited += _process_Exited;

            _attachEvent.Set();
        }
        /// <summary>
        /// Only stores the process and hooks Exited. It leaves EnableRaisingEvents and the attach
        /// event as they are.
        /// </summary>
        protected void Attach(Process process)
        {
            _process = process;
            _process.Exited += _process_Exited;
        }

        /// <summary>
        /// Runs its body only on the first call. The flag is set before the subscriber check, so an
        /// exit seen while no one listens to ProcessExited is never reported later.
        /// </summary>
        protected void _process_Exited(object sender, EventArgs e)
        {
            if (!_sentExited)
            {
                _sentExited = true;
                var evt = ProcessExited;
                if (evt != null)
                {
                    // -1 stands for an exit code that could not be read.
                    var exitCode = -1;
                    try
                    {
                        exitCode = _process.HasExited ? _process.ExitCode : -1;
                    }
                    // In rare circumstances, when a local PHP process dies very quickly, 
                    // the Process object may not catch up in time and throw an exception
                    catch (InvalidOperationException)
                    { }
                    // Set before raising the event so that a thread still waiting for attachment
                    // stops waiting once the process is gone.
                    _attachEvent.Set();
                    evt(this, new ProcessExitedEventArgs(this, exitCode));
                }

            }
        }

        /// <summary>
        /// Reads the redirected standard output until the stream ends, so it blocks while the
        /// process keeps the stream open. Lines are joined with no separator between them. It
        /// returns an empty string when nothing is attached.
        /// </summary>
        public string ReadStandardOutput()
        {
            if (_process == null)
            {
                return string.Empty;
            }

            var result = new StringBuilder();
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null)
            {
                result.Append(line);
            }

            return result.ToString();
        }

        #endregion

        #region Events

        public event EventHandler<ThreadEventArgs> ProcessLoaded;
        public event EventHandler<ThreadEventArgs> ThreadCreated;
        public event EventHandler<ThreadEventArgs> ThreadExited;
        public event EventHandler<ThreadEventArgs> StepComplete;
        public event EventHandler<ThreadEventArgs> AsyncBreakComplete;
        public event EventHandler<ModuleLoadedEventArgs> ModuleLoaded;
        public event EventHandler<ExceptionRaisedEventArgs> ExceptionRaised;
        public event EventHandler<ThreadEventArgs> EntryPointHit;
        public event EventHandler<BreakpointHitEventArgs> BreakpointHit;
        public event EventHandler<BreakpointEventArgs> BreakpointBindSucceeded;
        public event EventHandler<BreakpointEventArgs> BreakpointBindFailed;
        public event EventHandler<OutputEventArgs> DebuggerOutput;
        public event EventHandler<ProcessExitedEventArgs> ProcessExited;

        /// <summary>
        /// These raisers use the null-conditional invoke, so raising an event with no subscribers
        /// does nothing. The virtual ones let subclasses act before or instead of notifying
        /// listeners.
        /// </summary>
        protected void OnProcessLoaded(ThreadEventArgs e)
        {
            ProcessLoaded?.Invoke(this, e);
        }

        protected void OnThreadCreated(ThreadEventArgs e)
        {
            ThreadCreated?.Invoke(this, e);
        }

        protected void OnThreadExited(ThreadEventArgs e)
        {
            ThreadExited?.Invoke(this, e);
        }

        protected virtual void OnEntryPoint(ThreadEventArgs e)
        {
            EntryPointHit?.Invoke(this, e);
        }

        protected virtual void OnStepComplete(ThreadEventArgs e)
        {
            StepComplete?.Invoke(this, e);
        }

        protected virtual void OnAsyncBreakComplete(ThreadEventArgs e)
        {
            AsyncBreakComplete?.Invoke(this, e);
        }

        protected void OnModuleLoaded(ModuleLoadedEventArgs e)
        {
            ModuleLoaded?.Invoke(this, e);
        }

        protected virtual void OnExceptionRaised(ExceptionRaisedEventArgs e)
        {
            ExceptionRaised?.Invoke(this, e);
        }

        protected virtual void OnBreakpointHit(BreakpointHitEventArgs e)
        {
            BreakpointHit?.Invoke(this, e);
        }

        protected void OnBreakpointBindSucceeded(BreakpointEventArgs e)
        {
            BreakpointBindSucceeded?.Invoke(this, e);
        }

        protected void OnBreakpointBindFailed(BreakpointEventArgs e)
        {
            BreakpointBindFailed?.Invoke(this, e);
        }

        protected void OnDebuggerOutput(OutputEventArgs e)
        {
            DebuggerOutput?.Invoke(this, e);
        }

        /// <summary>
        /// Creates a local process through RemoteProcess.CreateProcess and writes its id back
        /// through localPid before building the PhpProcess. Only AttachException becomes an error
        /// code; any other exception propagates to the caller.
        /// </summary>
        public static ConnErrorMessages TryRemoteAttach(IReadOnlyList<DirectoryMap> dirMapping, ref int localPid, string ideKey, Version phpVersion, out BaseProcess process)
        {
            try
            {
                var localPhpProc = global::PHP.Debugger.RemoteProcess.CreateProcess();
                localPid = localPhpProc.Id;
                process = new PhpProcess(localPid, ideKey, phpVersion, true, dirMapping, false);
                return ConnErrorMessages.None;
            }
            catch (AttachException error)
            {
                process = null;
                return error.Error;
            }
        }

        /// <summary>
        /// Same as the overload below with no directory mapping.
        /// </summary>
        public static ConnErrorMessages TryAttach(int pid, string ideKey, Version phpVersion, out BaseProcess process)
            => TryAttach(null, pid, ideKey, phpVersion, out process);

        /// <summary>
        /// Returns ConnErrorMessages.None with a PhpProcess on success. On an AttachException it
        /// returns that exception's error code and sets process to null.
        /// </summary>
        public static ConnErrorMessages TryAttach(IReadOnlyList<DirectoryMap> dirMapping, int pid, string ideKey, Version phpVersion, out BaseProcess process)
        {
            try
            {
                process = new PhpProcess(pid, ideKey, phpVersion, false, dirMapping, false);
                return ConnErrorMessages.None;
            }
            catch (AttachException error)
            {
                process = null;
                return error.Error;
            }
        }
        #endregion

        /// <summary>
        /// Carries a ConnErrorMessages value from the attach code to the TryAttach methods, which
        /// read Error instead of the message text.
        /// </summary>
        private class AttachException : Exception
        {
            private readonly ConnErrorMessages _error;

            public AttachException(ConnErrorMessages error)
            {
                _error = error;
            }

            public ConnErrorMessages Error => _error;
        }
    }
}
