/*
 * Static entry points for the debugger: creating a pooled host process, starting or reusing the
 * server process that relays Xdebug connections to this process's listener port, aborting it, and
 * looking up a session by process id. Initialize and InitializeAsync take the same arguments and
 * port check and differ only in blocking; both forward non-empty server output, trimmed and
 * prefixed with "> ", to the user.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using PHP.VisualStudio.Debugger.DebugEngine;

namespace PHP.VisualStudio.Debugger
{
    public static class PhpDebugger
    {
        public static IPhpProcess CreateHostProcess(int pid, string ideKey, IDirectoryMapProvider mapProvider, bool listen, bool killProcessesOnStop)
        {
            return new Debugger.PhpPoolProcess(pid, ideKey, mapProvider, listen, killProcessesOnStop);
        }

        public static int Initialize(int XdebugPort, string proxyHost = null, int proxyPort = 0, string ideKey = null)
        {
            // Only ports 1 to 65535 pass; 0 or 70000 throw before any server process is touched.
            if (XdebugPort <= 0 || XdebugPort > 65535)
                throw new ArgumentOutOfRangeException("XdebugPort", String.Format("Value '{0}' is not a valid port number.", XdebugPort));

            var ourPort = DebugConnectionListener.ListenerPort;
            var ourProcess = Process.GetCurrentProcess();

            var proc = PHP.Debugger.Server.ServerProcess.EnsureProcess(XdebugPort, ourPort, ourProcess.Id, proxyHost, proxyPort, ideKey,
                output => { if (!string.IsNullOrEmpty(output)) Utils.NotifyUser("> " + output.Trim()); });

            return proc.Id;
        }

        public static async Task<int> InitializeAsync(int XdebugPort, string proxyHost = null, int proxyPort = 0, string ideKey = null)
        {
            if (XdebugPort <= 0 || XdebugPort > 65535)
                throw new ArgumentOutOfRangeException("XdebugPort", String.Format("Value '{0}' is not a valid port number.", XdebugPort));

            var ourPort = DebugConnectionListener.ListenerPort;
            var ourProcess = Process.GetCurrentProcess();

            var proc = await PHP.Debugger.Server.ServerProcess.EnsureProcessAsync(XdebugPort, ourPort, ourProcess.Id, proxyHost, proxyPort, ideKey,
                output => { if (!string.IsNullOrEmpty(output)) Utils.NotifyUser("> " + output.Trim()); });

            return proc.Id;
        }

        public static void Abort()
        {
            // The abort runs on the thread pool and this returns at once, so the caller never sees
            // exceptions from AbortAsync.
            Task.Run(new Func<Task>(AbortAsync));
        }

        public static async Task AbortAsync()
        {
            await PHP.Debugger.Server.ServerProcess.CloseProcessAsync();
            // Temporary storage is cleared only after closing the server process has completed.
            TemporaryProcessStorage.Clear();
        }

        public static IPhpDebugSession GetPhpDebugSession(int processId) => AD7Engine.GetPhpDebugSession(processId);
    }
}
