/*
 * Client side of a request/reply protocol over a named pipe, plus a helper that finds a process's
 * parent. Each PipeClient call opens a new connection to a pipe whose name ends in
 * VisualStudioApp.ProcessId and waits up to 3 seconds for it. It writes an integer command code,
 * then any arguments, reads the typed reply and closes the pipe. Calls share no state and need no
 * set order, except that a server must already be listening under that name.
 * ProcessExtensions.Parent uses Windows "Process" performance counters: it turns a process id into
 * a counter instance name, then reads that instance's creating-process id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace PHP.VisualStudio.TestAdapter
{
    /// <summary>
    /// Client for executing commands in <c>vstestcase.exe</c> proccess.
    /// </summary>
    internal static class ProcessPipe
    {
        /// <summary>
        /// Joins list items inside one pipe string. The configuration reply is split on it to
        /// rebuild parallel per-project arrays.
        /// </summary>
        public const string ConfigSeparator = "<|sep|>";

        /// <summary>
        /// Gives one pipe per process id. For example, id 1234 gives
        /// "PHP.VisualStudio.TestAdapter.ProcessPipe.1234".
        /// </summary>
        internal static string GetPipeName(int processId) => $"{typeof(ProcessPipe).FullName}.{processId}";

        public static class PipeClient
        {
            static string PipeName => GetPipeName(VisualStudioApp.ProcessId);

            /// <summary>
            /// Runs one full round trip. It connects with a 3000 ms timeout (Connect throws if
            /// nothing is listening by then), sends the request, and returns whatever readaction
            /// parses. The pipe is disposed as the method returns. A null writeargs sends the
            /// command code alone.
            /// </summary>
            static T GetMessage<T>(Commands cmd, Action<BinaryWriter> writeargs, Func<BinaryReader, T> readaction)
            {
                using (var pipe = new NamedPipeClientStream(PipeName))
                {
                    // open pipe
                    pipe.Connect(3000);
                    var reader = new BinaryReader(pipe);
                    var writer = new BinaryWriter(pipe);

                    // The command code always comes first, so the receiver knows how to read the
                    // arguments that follow.
                    writer.Write((int)cmd);   // request kind
                    writeargs?.Invoke(writer);

                    // get reply
                    return readaction(reader);
                }
            }

            public struct Configuration
            {
                public string[] ProjectDirs;
                public string[] ProjectInterpreters;
                public string[] PhpArgs;
                public string[] PhpUnitPaths;
                public string[] PhpUnitVers;
            }

            /// <summary>
            /// Gets array of project directory, php interpreter and php arguments.
            /// </summary>
            public static Configuration GetConfigutation(bool debug) => GetMessage(
                Commands.GetConfiguration,
                writer => writer.Write(debug),
                reader =>
                {
                    // Reads five length-prefixed strings in a fixed order. StringSplitOptions.None
                    // keeps empty entries, so index i stays aligned across all five arrays and an
                    // unset PHPUnit version remains "".
                    return new Configuration
                    {
                        ProjectDirs          = reader.ReadString().Split(new[] { ConfigSeparator }, StringSplitOptions.None),
                        ProjectInterpreters  = reader.ReadString().Split(new[] { ConfigSeparator }, StringSplitOptions.None),
                        PhpArgs              = reader.ReadString().Split(new[] { ConfigSeparator }, StringSplitOptions.None),
                        PhpUnitPaths         = reader.ReadString().Split(new[] { ConfigSeparator }, StringSplitOptions.None),
                        PhpUnitVers          = reader.ReadString().Split(new[] { ConfigSeparator }, StringSplitOptions.None),
                    };
                });

            public struct LicenseInfo
            {
                public bool Licensed;
                public string Message;
            }

            public static LicenseInfo CheckLicense() => GetMessage(
                Commands.CheckLicense,
                null,
                reader =>
                {
                    return new LicenseInfo
                    {
                        Licensed = reader.ReadBoolean(),
                        Message = reader.ReadString(),
                    };
                });

            /// <summary>
            /// Sends the Xdebug port, or -1 when none is given. The reply is an int, which the
            /// executor treats as the id of the debugger process.
            /// </summary>
            public static int InitDebugger(int xdebugport = -1) => GetMessage(
                Commands.InitDebugger,
                writer => writer.Write(xdebugport),
                reader => reader.ReadInt32());

            /// <summary>
            /// Sends a profiler output file path; the reply is a single boolean.
            /// </summary>
            public static bool OpenProfilingView(string fname) => GetMessage(
                Commands.OpenProfilingView,
                writer => writer.Write(fname),
                reader => reader.ReadBoolean());
        }

        /// <summary>
        /// These integer values are what is written to the pipe, so changing one changes the wire
        /// format.
        /// </summary>
        internal enum Commands
        {
            CheckLicense = 0,
            GetConfiguration = 1,
            InitDebugger = 2,
            OpenProfilingView = 3,
        }
    }

    internal static class ProcessExtensions
    {
        /// <summary>
        /// Counter instance names for processes that share a name are "name", "name#1", "name#2"
        /// and so on. Each one's "ID Process" value is read until it equals pid. If none matches,
        /// the last name tried is returned, and null is returned when the list is empty.
        /// </summary>
        static string FindIndexedProcessName(int pid)
        {
            var processName = Process.GetProcessById(pid).ProcessName;
            var processesByName = Process.GetProcessesByName(processName);
            string processIndexdName = null;

            for (var index = 0; index < processesByName.Length; index++)
            {
                processIndexdName = index == 0 ? processName : processName + "#" + index;
                var processId = new PerformanceCounter("Process", "ID Process", processIndexdName);
                if ((int)processId.NextValue() == pid)
                {
                    return processIndexdName;
                }
            }

            return processIndexdName;
        }

        static Process FindPidFromIndexedProcessName(string indexedProcessName)
        {
            var parentId = new PerformanceCounter("Process", "Creating Process ID", indexedProcessName);
            return Process.GetProcessById((int)parentId.NextValue());
        }

        /// <summary>
        /// Takes the "Creating Process ID" counter of the process's indexed instance and opens the
        /// process with that id.
        /// </summary>
        public static Process Parent(this Process process) => FindPidFromIndexedProcessName(FindIndexedProcessName(process.Id));
    }
}
