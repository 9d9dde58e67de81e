/*
 * Acts as the elevated side of the pipe: it parses the pipe name and owner id, creates a
 * single-instance pipe server, and accepts one client only if that client's process id equals the
 * owner id. It then reads commands in a loop until an Exit command arrives or the owner process
 * ends. Each Execute command is run through the shell, and its exit code is written back to the
 * client. ExitRequested is shared between that loop and the owner's Exited handler, which closes
 * the pipe to break a blocked wait, and Main reports 0 rather than -1 when the resulting exception
 * follows an exit request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;

namespace Renvilia.VisualStudio.Elevator
{
    /// <summary>
    /// Entry console application for elevated process tasks.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Holds the values given on the command line; a flag that is missing leaves PipeName null
        /// or OwnerProcessId 0.
        /// </summary>
        struct ProgramArguments
        {
            /// <summary>
            /// Named pipe name the client is connecting.
            /// </summary>
            public string PipeName { get; private set; }

            /// <summary>
            /// Waits till the process is terminated.
            /// </summary>
            public int OwnerProcessId { get; private set; }

            /// <summary>
            /// Each flag consumes the next element, so "--owner 42 --pipe X" yields owner 42 and
            /// pipe X; an unknown token throws ArgumentException, a trailing flag throws
            /// IndexOutOfRangeException, and a non-numeric owner throws FormatException.
            /// </summary>
            public static ProgramArguments ParseArguments(string[] args)
            {
                var result = new ProgramArguments();

                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        switch (args[i])
                        {
                            case "--pipe": result.PipeName = args[++i]; break;
                            case "--owner": result.OwnerProcessId = int.Parse(args[++i]); break;
                            default: throw new ArgumentException(args[i]);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// These values travel on the pipe as Int32, so Exit is 0 and Execute is 1 on both ends.
        /// </summary>
        public enum Commands
        {
            Exit = 0,
            Execute,
        }

        /// <summary>
        /// Set either by an Exit command in the loop or by the owner's Exited handler on another
        /// thread.
        /// </summary>
        static bool ExitRequested { get; set; }

        /// <summary>
        /// Argument parsing runs outside the try, so malformed arguments end the process with an
        /// unhandled exception.
        /// </summary>
        public static int Main(string[] args)
        {
            // parse arguments
            var pargs = ProgramArguments.ParseArguments(args);

            /// Create the named pipe and process commands on it.
            try
            {
                NamedPipeServer(pargs.PipeName, pargs.OwnerProcessId);
            }
            catch (Exception) when (!ExitRequested)
            {
                // Reached for failures such as a rejected client or a broken pipe; once exit was
                // requested, the exception from the closed pipe is not caught here and Main
                // returns 0 instead.
                return -1;
            }

            return 0;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

        /// <summary>
        /// An owner id of 0 means no owner was given, so nothing is watched; if the owner is
        /// already gone, GetProcessById throws and the swallowed exception leaves no watch either.
        /// </summary>
        static void WatchOwner(NamedPipeServerStream pipe, int ownerId)
        {
            if (ownerId != 0)
            {
                try
                {
                    var owner = Process.GetProcessById(ownerId);
                    owner.EnableRaisingEvents = true;
                    owner.Exited += (o, e) =>
                    {
                        ExitRequested = true;
                        // Closing the pipe makes a blocked WaitForConnection or read throw, which
                        // ends the server.
                        pipe.Close();
                    };
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Implementation of named pipe server for simple, not concurent communication.
        /// </summary>
        static void NamedPipeServer(string pipename, int ownerId)
        {
            // Grants the built-in Users group read/write so the non-elevated owner can connect,
            // and gives LocalSystem full control.
            var security = new PipeSecurity();
            security.
                    AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));

            // A single instance in byte mode with synchronous I/O; a second server with the same
            // name fails to be created.
            using (var pipe = new NamedPipeServerStream(pipeName: pipename, direction: PipeDirection.InOut, maxNumberOfServerInstances: 1, transmissionMode: PipeTransmissionMode.Byte, options: PipeOptions.None, 512, 512, pipeSecurity: security))
            {
                // The watch is registered before the blocking wait so that an owner exit can also
                // break WaitForConnection.
                WatchOwner(pipe, ownerId);

                pipe.WaitForConnection();

                // only the owner process may send commands
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientProcessId) || clientProcessId != unchecked((uint)ownerId))
                {
                    // Rejects any client whose process id differs from the owner id given on the
                    // command line; Main turns this into -1.
                    throw new UnauthorizedAccessException();
                }

                var reader = new BinaryReader(pipe);
                var writer = new BinaryWriter(pipe);

                // Each message is handled to completion before the next read, so only one command
                // runs at a time.
                while (!ExitRequested)
                {
                    ReadMessage(reader, writer);
                }
            }
        }

        /// <summary>
        /// A command value other than Exit or Execute reads and writes nothing; the end of the
        /// stream makes ReadInt32 throw EndOfStreamException.
        /// </summary>
        static void ReadMessage(BinaryReader reader, BinaryWriter writer)
        {
            var command = (Commands)reader.ReadInt32();
            switch (command)
            {
                case Commands.Exit:
                    ExitRequested = true;
                    break;
                case Commands.Execute:
                    var workingDirectory = reader.ReadString();
                    var executable = reader.ReadString();
                    var arguments = reader.ReadString();
                    var exitcode = Execute(workingDirectory, executable, arguments);
                    // The client's ExecuteCommandAsync is blocked reading exactly this Int32.
                    writer.Write(exitcode);
                    break;
            }
        }

        /// <summary>
        /// Runs through the shell with this process's elevated rights and blocks until the command
        /// exits; if Start or WaitForExit throws, for example when the shell starts no process,
        /// int.MinValue is sent back instead of an exit code.
        /// </summary>
        static int Execute(string workingDirectory, string executable, string arguments)
        {
            var p = new Process
            {
                StartInfo =
                {
                    FileName = executable,
                    WorkingDirectory = workingDirectory,
                    Arguments = arguments,
                    UseShellExecute = true,
                },
            };

            try
            {
                p.Start();
                p.WaitForExit();
                return p.ExitCode;
            }
            catch (Exception)
            {
                return int.MinValue;
            }
        }
    }
}
