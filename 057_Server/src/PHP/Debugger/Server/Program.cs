/*
 * Runs a helper process that accepts debug-engine connections for one IDE process and passes each
 * socket to it, plus the static calls the IDE uses to start and stop that helper. The IDE side
 * creates a named start event keyed by its process ID, launches a copy of this executable with
 * /name:value arguments and waits up to 5 seconds for the event. Main requires that event, takes a
 * per-IDE mutex, optionally registers with a DBGp proxy, listens, signals the event and blocks on
 * standard input. Failures leave exit codes that CodeToMessage turns into messages.
 */
using PHP.Debugger.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.VisualStudio.Shell;

namespace PHP.Debugger.Server
{
    /// <summary>
    /// Listens for Xdebug connections on a specified endpoint. 
    /// </summary>
    public class ServerProcess : IDisposable
    {
        /// <summary>
        /// Both names take the IDE process ID through {0}, so each IDE instance gets its own
        /// server; the Global prefix makes the objects visible across sessions.
        /// </summary>
        const string GlobalMutexName = @"Global\PHP.Debugger.Server.Running{0}";
        const string GlobalStartMutexName = @"Global\PHP.Debugger.Server.Started{0}";
        /// <summary>
        /// Subfolder of local application data that holds the copied executable and the log file.
        /// </summary>
        const string LocalData = @"RENVILIA\PHP.Debugger.Server\";
        
        /// <summary>
        /// Written to the server's standard input to stop it; Run returns on any line, so the
        /// letter itself is never checked.
        /// </summary>
        const string CloseCommand = "Q";

        /// <summary>
        /// Set only when a proxy host was given; UnregisterProxy uses null to skip unregistering.
        /// </summary>
        private DBGpProxyHandler _proxyHandler;
        public const bool MultipleDebuggerSessions = true;

        /// <summary>
        /// Parsed from the arguments and 0 when absent: XdebugPort is where engine connections are
        /// accepted, VSPort the IDE's loopback port that receives each handed-over socket, and
        /// VSProcessID the process each socket is duplicated into.
        /// </summary>
        public readonly int XdebugPort, VSPort, VSProcessID;
        public readonly Process VSProcess;

        public readonly string ProxyHost, IdeKey;
        public readonly int ProxyPort, IdePort;

        /// <summary>
        /// State of the IDE side, shared by EnsureProcess, EnsureProcessAsync and the CloseProcess
        /// methods: the running helper and the arguments it was started with, so a helper is reused
        /// while its arguments match.
        /// </summary>
        static Process _serverProcess;
        static ServerProcessArgs _serverProcessArgs;

        protected static string GetGlobalStartMutexName(int vsProcessId) => string.Format(GlobalStartMutexName, vsProcessId);
        protected static string GetGlobalMutexName(int vsProcessId) => string.Format(GlobalMutexName, vsProcessId);

        static void Main(string[] args)
        {
            // The ID selects the start event and mutex names; without /vspid it is 0.
            var vsProcessId = GetVSProcessIdFromArgs(args);

            EventWaitHandle startupevent = null;
            // The IDE creates this event before starting the helper, so failing to open it means
            // the helper was started some other way; it then exits with code 0 after the message.
            try { startupevent = EventWaitHandle.OpenExisting(GetGlobalStartMutexName(vsProcessId)); } catch { }
            if (startupevent == null)
            {
                Console.Error.WriteLine("Debugger Server was not called from within Visual Studio. Exiting.");
                return;
            }

            try
            {
                Console.WriteLine("Starting Debugger Server ...");

                bool createdNew;
                // Ownership is requested at creation; createdNew is false when another helper for
                // the same IDE process already holds the name, which ends here with exit code 1.
                var mutex = new Mutex(true, GetGlobalMutexName(vsProcessId), out createdNew);
                using (mutex)
                {
                    if (!createdNew)
                        throw new ServerProcessExpception(ExceptionCode.AlreadyRunning);

                    // Disposing after Run closes the listeners, which ends the pending accepts.
                    using (var process = new ServerProcess(args))
                    {
                        process.Run(startupevent);
                    }
                }
            }
            catch (Exception ex)
            {
                DumpException(ex);

                // The exit code is how the IDE learns of the failure: the enum value for known
                // failures, -1 otherwise; EnsureProcess passes it to CodeToMessage.
                if (ex is ServerProcessExpception)
                    Environment.ExitCode = (int)((ServerProcessExpception)ex).Code;
                else
                    Environment.ExitCode = -1;
            }
        }

        private static void DumpException(Exception ex)
        {
            // Standard error reaches the IDE through its output handler when one was given; the
            // log entry is timestamped, and failing to write it, such as into a missing folder, is
            // ignored.
            Console.Error.WriteLine(ex.Message);
            try
            {
                System.IO.File.AppendAllText(LogFilePath, DateTime.Now.ToString("s") + ex.Message + " " + ex.StackTrace);
            }
            catch { }
        }

        private static string LogFilePath
        {
            get
            {
                // For example an assembly X.exe logs to X.Log.txt in the LocalData subfolder of
                // local application data, beside the copy EnsureAppPath makes.
                string filename = System.IO.Path.GetFileNameWithoutExtension(typeof(ServerProcess).Assembly.Location) + ".Log.txt";
                string folder = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return System.IO.Path.Combine(folder, LocalData, filename);
            }
        }

        public static int GetVSProcessIdFromArgs(string[] args)
        {
            // Matches the prefix case-sensitively, unlike the constructor's lower-cased switch;
            // "/vspid:1234" gives 1234, and a value that is not an integer makes int.Parse throw.
            var arg = args.FirstOrDefault(a => a.StartsWith("/vspid"));
            if (arg != null)
            {
                string argname, argvalue;
                GetArgNameAndValue(arg, out argname, out argvalue);
                return int.Parse(argvalue);
            }

            return 0;
        }

        /// <summary>
        /// Every listener that bound and started listening, kept so Dispose can close it.
        /// </summary>
        List<Socket> _listenersList = new List<Socket>();

        private ServerProcess(string[] args)
        {
            // Each argument is "/name:value"; unknown names are ignored and a later duplicate
            // overwrites an earlier one.
            foreach (var arg in args)
            {
                string argname, argvalue;
                GetArgNameAndValue(arg, out argname, out argvalue);

                switch (argname.ToLowerInvariant())
                {
                    case "/xdebugport": XdebugPort = int.Parse(argvalue); break;
                    case "/vsport": VSPort = int.Parse(argvalue); break;
                    // /pipehandle is rejected outright.
                    case "/pipehandle": throw new NotSupportedException();
                    case "/vspid":
                        VSProcessID = int.Parse(argvalue);
                        // GetProcessById throws when no process has that ID, so a stale ID fails
                        // construction.
                        VSProcess = Process.GetProcessById(VSProcessID);
                        break;
                    case "/proxyhost": ProxyHost = argvalue; break;
                    case "/proxyport": ProxyPort = int.Parse(argvalue); break;
                    case "/idekey": IdeKey = argvalue; break;
                }
            }

            // VSProcess is set only by /vspid, so its absence is caught here.
            if (VSProcess == null)
                throw new ArgumentException("Argument /vspid expected.");

            if(VSProcess.HasExited)
                throw new Exception("Host process not running anymore.");

            // The helper ends itself with exit code 0 once the IDE process exits, so it does not
            // keep running after its host.
            VSProcess.Exited += (obj, e) => Environment.Exit(0);
            VSProcess.EnableRaisingEvents = true;
        }

        private static void GetArgNameAndValue(string arg, out string argname, out string argvalue)
        {
            // Splits at the first colon only, so values may contain colons: "/proxyhost:a:b" gives
            // name "/proxyhost" and value "a:b". With no colon the whole argument is the name and
            // the value is empty; only the value is trimmed.
            var colon = arg.IndexOf(':');
            argname = colon >= 0 ? arg.Remove(colon) : arg;
            argvalue = colon >= 0 ? arg.Substring(colon + 1).Trim() : string.Empty;
        }

        /// <summary>
        /// Starts listening.
        /// </summary>
        private void StartListening()
        {
            // Collects the endpoints actually bound, for the startup message.
            var list = new List<IPEndPoint>();

            try
            {
                // IPv4 is required: a failure here propagates, as PortUsedAlready for socket
                // errors, and stops startup.
                var ep4 = new IPEndPoint(IPAddress.Any, XdebugPort);
                StartListening(AddressFamily.InterNetwork, ep4);
                list.Add(ep4);   // OK to bind, add to the list
            }
            catch
            {
                throw;
            }

            try
            {
                // IPv6 on the same port is optional; any failure is swallowed and only IPv4 is
                // served.
                var ep6 = new IPEndPoint(IPAddress.IPv6Any, XdebugPort);
                StartListening(AddressFamily.InterNetworkV6, ep6);
                list.Add(ep6);   // OK to bind, add to the list
            }
            catch
            {
                // IPv6 might be not supported on the machine
                // the Socket would throw "The requested address is not valid in its context"
            }

            Console.WriteLine("Listening to Xdebug on " + string.Join(",", list));
        }

        /// <summary>
        /// Synchronously start listening and accepting connections.
        /// </summary>
        private void StartListening(AddressFamily addressFamily, IPEndPoint endPoint)
        {
            var listener = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, int.MaxValue);
            try
            {
                // A SocketException from Bind or Listen becomes PortUsedAlready (exit code 2); the
                // socket joins the list only after both succeed.
                listener.Bind(endPoint);
                listener.Listen(100);

                _listenersList.Add(listener);
            }
            catch (SocketException)
            {
                throw new ServerProcessExpception(ExceptionCode.PortUsedAlready);
            }

            StartListening(listener);
        }

        /// <summary>
        /// Rebegins asynchronously accepting of connections.
        /// </summary>
        private void StartListening(Socket listener)
        {
            // Arms one asynchronous accept; AcceptCallback arms the next, so each listener has one
            // accept outstanding at a time.
            listener.BeginAccept(AcceptCallback, listener);
        }

        /// <summary>
        /// Hands each accepted engine connection to the IDE, then re-arms the accept unless the listener was closed.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            var listener = (Socket)ar.AsyncState;

            Socket client = null;
            Socket duplicate = null;

            try
            {
                // EndAccept throws ObjectDisposedException once Dispose has closed the listener;
                // the catch below then returns without re-arming, which ends the accept loop.
                client = listener.EndAccept(ar);
                if (client != null)
                {
                    Console.WriteLine("Accepting connection from Xdebug.");

                    // The IDE listens on IPv4 loopback at VSPort; this connection carries only the
                    // serialized socket description.
                    duplicate = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    duplicate.Connect(new IPEndPoint(IPAddress.Loopback, VSPort));

                    // DuplicateAndClose prepares the socket for the IDE process and closes this
                    // process's handle, so client is cleared to keep the finally block from
                    // closing it again.
                    SocketInformation inf = client.DuplicateAndClose(VSProcessID);
                    client = null;

                    var bf = new BinaryFormatter();
                    // The stream owns duplicate, so disposing it closes that connection once the
                    // SocketInformation is written, and duplicate is then cleared for the same
                    // reason as client.
                    using (var stream = new NetworkStream(duplicate, ownsSocket: true))
                    {
                        Console.WriteLine(string.Format("Sending the socket to Visual Studio (port {0})", VSPort));
                        bf.Serialize(stream, inf);
                    }

                    duplicate = null;
                }
            }
            catch (Exception ex)
            {
                if (ex is ObjectDisposedException)
                    return;
                // Other failures, such as nothing listening on VSPort, are logged, and the finally
                // block closes whichever sockets are still held.
                DumpException(ex);
            }
            finally
            {
                // A socket is still held here only when a step above failed; shutdown and close
                // errors are ignored.
                if (duplicate != null)
                {
                    try
                    {
                        duplicate.Shutdown(SocketShutdown.Both);
                        duplicate.Close();
                    }
                    catch { }
                    duplicate = null;
                }

                if (client != null)
                {
                    try { client.Close(); }
                    catch { }
                    client = null;
                }
            }

            // Re-arming after every callback, even a failed one, keeps the listener accepting
            // until it is closed.
            StartListening(listener);
        }

        /// <summary>
        /// Builds a proxy handler with multiple sessions on, passing xdebugport as the port the
        /// proxy forwards to.
        /// </summary>
        public static IProxyHandler CreateDBGpProxyObject(string host, int port, string idekey, int xdebugport) =>
            new DBGpProxyHandler(host, port, idekey, xdebugport, true);

        /// <summary>
        /// If any DBGp proxy options provided, register with DBGp proxy.
        /// </summary>
        public void RegisterWithProxy()
        {
            // Without a proxy host nothing is registered and _proxyHandler stays null.
            if (!string.IsNullOrEmpty(this.ProxyHost))
            {
                _proxyHandler = new DBGpProxyHandler(
                       this.ProxyHost,
                       this.ProxyPort,
                       this.IdeKey,
                       this.XdebugPort,
                       MultipleDebuggerSessions
                       );

                Console.WriteLine(string.Format("Registering with the DBGp proxy on {0}:{1}.", ProxyHost, ProxyPort));

                try
                {
                    // Stopping first drops any registration already held under the same IDE key
                    // before proxyinit; a failure of either call, timeouts included, becomes
                    // ProxyRegistrationFailed (exit code 3).
                    _proxyHandler.Unregister();  // --> proxystop
                    _proxyHandler.Register();
                    Console.WriteLine("Registration was successful.");
                }
                catch
                {
                    Console.WriteLine("Failed to register with the DBGp proxy.");
                    throw new ServerProcessExpception(ExceptionCode.ProxyRegistrationFailed);
                }
            }
        }

        /// <summary>
        /// Unregister from DBGp proxy, if there was an attempt to register.
        /// </summary>
        public void UnregisterProxy()
        {
            // Does nothing when no registration was attempted; errors are ignored so shutdown
            // continues.
            if (_proxyHandler == null) return;
            try
            {
                _proxyHandler.Unregister();
            }
            catch { }
        }

        /// <summary>
        /// Starts the core logic of the server process. Invoked after the host process has negotiated port to be used.
        /// </summary>
        int Run(EventWaitHandle startupevent)
        {
            // Registration and listening both finish before the event is set, so the IDE's wait
            // succeeds only once connections can be accepted; a failure in either throws before
            // Set, and the IDE instead times out and reads the exit code.
            RegisterWithProxy();
            StartListening();

            Console.WriteLine("Debugger Server is running.");
            startupevent.Set();

            // Wait for "Q" command | CTRL+C 
            Console.ReadLine();

            // Reached after any input line or at end of standard input; Main's using block then
            // disposes the listeners.
            UnregisterProxy();

            return 0;
        }

        sealed class ServerProcessExpception : Exception
        {
            /// <summary>
            /// Becomes the process exit code in Main.
            /// </summary>
            public readonly ExceptionCode Code;

            public ServerProcessExpception(ExceptionCode code)
            {
                Code = code;
            }

            /// <summary>
            /// Maps an exit code back to a message: the three enum values get specific resources
            /// formatted with the port or proxy endpoint, and any other code, such as -1, gets the
            /// generic message with the code.
            /// </summary>
            public static string CodeToMessage(int code, int port, string proxyHost, int proxyPort)
            {
                switch ((ExceptionCode)code)
                {
                    case ExceptionCode.AlreadyRunning: return Resources.AnotherVSDebugging;
                    case ExceptionCode.PortUsedAlready: return string.Format(Resources.ListenException, port);
                    case ExceptionCode.ProxyRegistrationFailed: return string.Format(Resources.DBGpProxyRegistrationFailed, proxyHost, proxyPort);
                    default: return string.Format(Resources.GenericProcessError, code);
                }
            }
        }

        sealed class ServerProcessArgs
        {
            /// <summary>
            /// The constructor of ServerProcess parses this format back, splitting each argument at
            /// its colon.
            /// </summary>
            const string ProgramArgsFormat = "/xdebugport:{0} /vsport:{1} /vspid:{2}";
            const string ProgramArgsWithProxyFormat = "/xdebugport:{0} /vsport:{1} /vspid:{2} /proxyhost:{3} /proxyport:{4} /idekey:{5}";

            public int XdebugPort, VsPort, VsProcessID;
            public string ProxyHost;
            public int ProxyPort;
            public string IdeKey;

            public string GetCmdArgs()
            {
                // Proxy arguments are emitted only with a proxy host: ports 9003 and 5000 with ID
                // 42 give "/xdebugport:9003 /vsport:5000 /vspid:42", and ProxyPort and IdeKey are
                // dropped.
                if (!string.IsNullOrEmpty(this.ProxyHost))
                {
                    return string.Format(ProgramArgsWithProxyFormat, XdebugPort, VsPort, VsProcessID, ProxyHost, ProxyPort, IdeKey);
                }
                else
                {
                    return string.Format(ProgramArgsFormat, XdebugPort, VsPort, VsProcessID);
                }
            }

            public override bool Equals(object obj)
            {
                var other = obj as ServerProcessArgs;
                if (other == null)
                    return false;

                // All six fields must match for a running helper to be reused; strings compare by
                // value.
                return this.XdebugPort == other.XdebugPort
                    && this.VsPort == other.VsPort
                    && this.VsProcessID == other.VsProcessID
                    && this.ProxyHost == other.ProxyHost
                    && this.ProxyPort == other.ProxyPort
                    && this.IdeKey == other.IdeKey
                    ;
            }

            public override int GetHashCode()
            {
                return XdebugPort ^ VsPort ^ VsProcessID ^ ProxyHost.GetHashCode() ^ ProxyPort ^ IdeKey.GetHashCode();
            }
        }

        /// <summary>
        /// Executable, that should be called with arguments equal to the combined "server args" and "ListenOn args".
        /// </summary>
        public async static Task<Process> EnsureProcessAsync(int XdebugPort, int VsPort, int VsProcessID, string proxyHost, int proxyPort, string ideKey, Action<string> outputhandler = null)
        {
            // The helper runs from the local app data copy when that works, otherwise from this
            // assembly's own path.
            var appExe = EnsureAppPath();
            var args = new ServerProcessArgs
            {
                VsPort = VsPort,
                VsProcessID = VsProcessID,
                XdebugPort = XdebugPort,
                ProxyHost = proxyHost,
                ProxyPort = proxyPort,
                IdeKey = ideKey
            };

            // A new helper starts when none exists, the last one exited or any argument differs;
            // otherwise the running one is returned unchanged.
            if (_serverProcess == null || _serverProcess.HasExited || !args.Equals(_serverProcessArgs))
            {
                // close running process
                if (_serverProcess != null)
                {
                    // The old helper is sent the stop command and killed if it has not exited
                    // within a second; errors are ignored so a new one can still start.
                    try { if (!_serverProcess.HasExited) await CloseProcessAsync(); } catch { }   // send Q
                    _serverProcess = null;
                }

                // Item1 tells whether the port is in use and Item2 describes its owner; the helper
                // is not started on a busy port.
                var portUsage = await TcpHelperUtils.IsPortInUseAsync(XdebugPort);
                if (portUsage.Item1)
                {
                    throw new OperationCanceledException(string.Format(Resources.PortInUse, portUsage.Item2.Port, portUsage.Item2.ProcessName, portUsage.Item2.ProcessID, portUsage.Item2.Path));
                }

                // The event must exist before the helper starts, because the helper's Main opens
                // it by this name and exits without it; it starts unsignalled and resets after one
                // wait.
                using (EventWaitHandle startupevent = new EventWaitHandle(false, EventResetMode.AutoReset, GetGlobalStartMutexName(VsProcessID)))
                {
                    // Recorded before the start so later calls compare against these arguments.
                    _serverProcessArgs = args;
                    _serverProcess = StartProcess(appExe, args.GetCmdArgs(), outputhandler);
                    if (_serverProcess == null)
                    {
                        throw new InvalidOperationException(Resources.CannotRunProcess);
                    }
                    else if (!await startupevent.WaitOneAsync(5000))
                    {
                        // took too long or failed

                        if (!_serverProcess.HasExited) _serverProcess.Kill();
                        // A helper that fails before Set exits with its code while this wait runs
                        // the full 5 seconds; that code then selects the message.
                        throw new OperationCanceledException(ServerProcessExpception.CodeToMessage(_serverProcess.ExitCode, XdebugPort, proxyHost, proxyPort));
                    }
                    else if (_serverProcess.HasExited && _serverProcess.ExitCode != 0)
                    {
                        // The event was set but the helper has already ended with a nonzero code.
                        throw new OperationCanceledException(ServerProcessExpception.CodeToMessage(_serverProcess.ExitCode, XdebugPort, proxyHost, proxyPort));
                    }
                }
            }

            return _serverProcess;
        }

        /// <summary>
        /// Run process from VS.
        /// </summary>
        public static Process EnsureProcess(int XdebugPort, int VsPort, int VsProcessID, string proxyHost, int proxyPort, string ideKey, Action<string> outputhandler = null)
        {
            var appExe = EnsureAppPath();
            var args = new ServerProcessArgs
            {
                VsPort = VsPort,
                VsProcessID = VsProcessID,
                XdebugPort = XdebugPort,
                ProxyHost = proxyHost,
                ProxyPort = proxyPort,
                IdeKey = ideKey
            };

            // Same steps as EnsureProcessAsync, blocking instead of awaiting, on the same static
            // helper state.
            if (_serverProcess == null || _serverProcess.HasExited || !args.Equals(_serverProcessArgs))
            {
                // close running process
                if (_serverProcess != null)
                {
                    try { if (!_serverProcess.HasExited) CloseProcess(_serverProcess); } catch { }   // send Q
                    _serverProcess = null;
                }

                // The async port check runs on the thread pool and is blocked on here, so its
                // continuations do not need this thread's synchronization context.
                var portUsage = Task.Run(() => TcpHelperUtils.IsPortInUseAsync(XdebugPort)).GetAwaiter().GetResult();
                if (portUsage.Item1)
                {
                    throw new OperationCanceledException(string.Format(Resources.PortInUse, portUsage.Item2.Port, portUsage.Item2.ProcessName, portUsage.Item2.ProcessID, portUsage.Item2.Path));
                }

                using (EventWaitHandle startupevent = new EventWaitHandle(false, EventResetMode.AutoReset, GetGlobalStartMutexName(VsProcessID)))
                {
                    _serverProcessArgs = args;
                    _serverProcess = StartProcess(appExe, args.GetCmdArgs(), outputhandler);
                    if (_serverProcess == null)
                    {
                        throw new InvalidOperationException(Resources.CannotRunProcess);
                    }
                    else if (!startupevent.WaitOne(5000))
                    {
                        // took too long or failed

                        if (!_serverProcess.HasExited) _serverProcess.Kill();
                        throw new OperationCanceledException(ServerProcessExpception.CodeToMessage(_serverProcess.ExitCode, XdebugPort, proxyHost, proxyPort));
                    }
                    else if (_serverProcess.HasExited && _serverProcess.ExitCode != 0)
                    {
                        throw new OperationCanceledException(ServerProcessExpception.CodeToMessage(_serverProcess.ExitCode, XdebugPort, proxyHost, proxyPort));
                    }
                }
            }

            return _serverProcess;
        }

        static Process StartProcess(string exe, string arguments, Action<string> outputhandler = null)
        {
            // Redirection needs UseShellExecute off; standard input is redirected so CloseProcess
            // can write the stop command.
            var startinfo = new ProcessStartInfo(exe, arguments)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false
            };

            var process = new Process { StartInfo = startinfo };
            if (outputhandler != null)
            {
                // Each output or error line goes to the handler; at end of stream the handler
                // receives null.
                process.OutputDataReceived += (_, e) => outputhandler(e.Data);
                process.ErrorDataReceived += (_, e) => outputhandler(e.Data);
                process.EnableRaisingEvents = true;
            }

            if (process.Start())
            {
                // Both streams are read asynchronously even without a handler, in which case their
                // lines are discarded.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                return process;
            }

            // Start returned false; the callers turn null into CannotRunProcess.
            return null;
        }

        static string EnsureAppPath()
        {
            var lpath = typeof(ServerProcess).Assembly.Location;
            var lappdata = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // copy to local appdata
            lappdata = System.IO.Path.Combine(lappdata, LocalData, System.IO.Path.GetFileName(lpath));
            try
            {
                // The copy is refreshed only when missing or different in content; a failed
                // File.Copy is ignored and the copy's path is still returned.
                if (!AreEqual(new System.IO.FileInfo(lpath), new System.IO.FileInfo(lappdata)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(lappdata));
                    try
                    {
                        System.IO.File.Copy(lpath, lappdata, overwrite: true);
                    }
                    catch { }
                }
            }
            catch { lappdata = lpath; /*do not use copy*/ }
            // An error while comparing files or creating the folder falls back to the original
            // assembly path.
            return lappdata;
        }

        /// <summary>
        /// Compares files if their content matches.
        /// </summary>
        static bool AreEqual(System.IO.FileInfo file1, System.IO.FileInfo file2)
        {
            if (file1 == null) throw new ArgumentNullException("file1");
            if (file2 == null) throw new ArgumentNullException("file2");

            // A missing file or different lengths count as different, so a missing copy leads
            // EnsureAppPath to copy.
            if (!file1.Exists) return false;
            if (!file2.Exists) return false;
            if (file1.Length != file2.Length) return false;

            // Both files are read whole; with equal lengths every index the loop visits exists in
            // both arrays, e.g. 40-byte files compare indices 0, 16 and 32.
            var bytes1 = System.IO.File.ReadAllBytes(file1.FullName);
            var bytes2 = System.IO.File.ReadAllBytes(file2.FullName);

            /// given the assembly characteristics, it is enough to compare only each 16th byte to check the files are the same:
            /// - ignore first DOS EXE header
            /// - given that there is ~significant amount of zeroes in the rest of the file, we can miss only 15 bytes this way
            for (int i = 0; i < bytes1.Length; i += 16)
                if (bytes1[i] != bytes2[i])
                    return false;

            return true;
        }

        public static void CloseProcess()
        {
            // Returns at once; the helper is stopped and the static reference cleared later on the
            // thread pool.
            Task.Run(CloseProcessAsync);
        }

        static void CloseProcess(Process process)
        {
            if (process != null)
            {
                // The helper's Run returns on this line, unregisters from any proxy and exits; if
                // it has not exited within minWaitMilliseconds it is killed and kill errors are
                // ignored.
                process.StandardInput.WriteLine(CloseCommand);
                if (!process.WaitForExit(minWaitMilliseconds))
                {
                    // try to kill it, the process didn't won't close:
                    try { process.Kill(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Grace period in milliseconds between sending the stop command and killing the helper.
        /// </summary>
        static int minWaitMilliseconds = 1000;

        public static async Task CloseProcessAsync()
        {
            // The reference is cleared after the wait, so the next EnsureProcess call starts a new
            // helper.
            await CloseProcessAsync(_serverProcess);
            _serverProcess = null;
        }

        static async Task CloseProcessAsync(Process process)
        {
            if (process != null)
            {
                process.StandardInput.WriteLine(CloseCommand);
                // Uses the AsyncUtils extension: false means the grace period ran out first.
                if (!await process.WaitForExitAsync(minWaitMilliseconds))
                {
                    // try to kill it:
                    try { process.Kill(); }
                    catch { }
                }
            }
        }

        enum ExceptionCode
        {
            /// <summary>
            /// Starting at 1 keeps each code distinct from exit code 0 and from the -1 used for
            /// other failures: PortUsedAlready is 2, ProxyRegistrationFailed 3.
            /// </summary>
            AlreadyRunning = 1,
            PortUsedAlready,
            ProxyRegistrationFailed,
        }

        public void Dispose()
        {
            // Closing each listener makes its pending accept end with ObjectDisposedException,
            // which AcceptCallback takes as the signal to stop; close errors are ignored.
            foreach (var listener in this._listenersList)
            {
                try { listener.Close(); }
                catch { }
            }

            this._listenersList.Clear();
        }
    }
}
