/*
 * Runs an external command and reports its exit code, choosing at creation time between running it
 * directly and forwarding it to a separately launched, elevated copy of the elevator program. The
 * forwarding host starts that program with the "runas" verb on its first command, passing this
 * process id and a fresh pipe name, and then connects as the pipe client. Each command goes over
 * the pipe as an int code followed by three UTF-8 length-prefixed strings, and the exit code comes
 * back as one int. Only one command may be in flight per forwarding host, and disposing it sends
 * the Exit code before closing the pipe.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments;

namespace Renvilia.VisualStudio.Elevator
{
    public static class ElevatedHostProvider
    {
        #region Helpers

        /// <summary>
        /// Wraps the argument in quotes only when it is empty or contains a space or a double
        /// quote, so `a b` becomes `"a b"` while `ab` is passed unchanged.
        /// </summary>
        static string SanitizeArg(string arg) => (string.IsNullOrEmpty(arg) || arg.IndexOfAny(new char[] { ' ', '\"' }) >= 0) ? $"\"{EscapeQuoted(arg)}\"" : arg;

        static string EscapeQuoted(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return string.Empty;
            }

            // escape inner quotes and the backslashes preceding them or the closing quote
            var escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they stay literal before the closing quote
            // SanitizeArg adds, e.g. `C:\my dir\` ends up as `"C:\my dir\\"`.
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        /// <summary>
        /// Null and empty entries are dropped before quoting, so {"x", "", "a b"} joins to `x "a
        /// b"` with single spaces.
        /// </summary>
        static string JoinArgs(string[] arguments) => string.Join(" ", from str in arguments where !string.IsNullOrEmpty(str) select SanitizeArg(str));

        #endregion

        #region ElevatedHost

        /// <summary>
        /// Runs the command in the current process's own security context, hidden and without the
        /// shell, completing the task from the process's Exited event.
        /// </summary>
        sealed class SimpleHost : IElevatedHost
        {
            public Task<int> ExecuteCommandAsync(string workingDirectory, string executable, string[] arguments, CancellationToken cancellationToken = default)
            {
                var p = new Process
                {
                    StartInfo =
                    {
                        FileName = executable,
                        WorkingDirectory = workingDirectory,
                        Arguments = JoinArgs(arguments),
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                    },
                    EnableRaisingEvents = true
                };

                var tcs = new TaskCompletionSource<int>();
                // EnableRaisingEvents above is what makes this handler fire; it publishes the exit
                // code and then disposes the process.
                p.Exited += (o, e) =>
                {
                    var process = (Process)o;
                    tcs.SetResult(process.ExitCode);
                    process.Dispose();
                };

                // The method is not async, so a failure to start is thrown straight to the caller
                // rather than through the returned task.
                try
                {
                    p.Start();
                }
                catch (Exception) // fails to execute
                {
                    throw;
                }

                return tcs.Task;
            }

            public void Dispose() { }
        }

        /// <summary>
        /// Forwards commands over a named pipe to one elevated helper process that is started
        /// lazily and then reused for later commands.
        /// </summary>
        sealed class ElevatedHost : IElevatedHost
        {
            #region Fields

            /// <summary>
            /// Child elevator process.
            /// </summary>
            Process _elevator;

            /// <summary>
            /// Named pipe instance.
            /// </summary>
            System.IO.Pipes.NamedPipeClientStream _pipe;

            /// <summary>
            /// Whether we are waiting for an operation in <see cref="ElevatedHost"/>.
            /// </summary>
            bool _pending;

            #endregion

            /// <summary>
            /// Each elevator gets a new name of "RENVILIA." plus 32 hex digits, so concurrent hosts
            /// do not share a pipe.
            /// </summary>
            static string CreatePipeName()
            {
                return $"RENVILIA.{Guid.NewGuid():N}";
            }

            /// <summary>
            /// _elevator is assigned only after the pipe connects, so a failed start or connect
            /// leaves it null and the next call tries again with a new pipe name.
            /// </summary>
            async Task EnsureElevatorAsync()
            {
                if (_elevator == null)
                {
                    // create new pipe endpoint
                    var pipename = CreatePipeName();

                    // create elevator with highest privileges
                    var elevator = new Process
                    {
                        StartInfo =
                        {
                            FileName = typeof(Program).Assembly.Location,
                            Arguments = $"--owner {Process.GetCurrentProcess().Id} --pipe {pipename}",

                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            Verb = "runas", // this will ask consent for elevation
                        }
                    };

                    // Starting with the "runas" verb shows the elevation consent prompt; declining
                    // it or failing to start throws out of this method.
                    try
                    {
                        elevator.Start();
                    }
                    catch (Exception) // fails to execute or user didn't accept
                    {
                        throw;
                    }

                    // connect to pipe
                    _pipe = new System.IO.Pipes.NamedPipeClientStream(pipename);
                    // Throws a TimeoutException if the elevated server has not created its pipe
                    // within 5000 ms.
                    await _pipe.ConnectAsync(timeout: 5000);

                    _elevator = elevator;
                }
            }

            public async Task<int> ExecuteCommandAsync(string workingDirectory, string executable, string[] arguments, CancellationToken cancellationToken = default)
            {
                if (_pending)
                {
                    throw new InvalidOperationException("Operation pending.");
                }

                _pending = true;

                try
                {
                    await EnsureElevatorAsync();

                    // send command
                    var writer = new System.IO.BinaryWriter(_pipe, System.Text.Encoding.UTF8, true);
                    // The layout must match Program.ReadMessage: the command code, then the
                    // working directory, executable and arguments, each written as a
                    // length-prefixed UTF-8 string.
                    writer.Write((int)Program.Commands.Execute);
                    writer.Write(workingDirectory);
                    writer.Write(executable);
                    // Arguments are quoted and joined here, so the elevated side passes this one
                    // string straight to the process; the reply is a single Int32 exit code, read
                    // through Task.Run so the blocking read runs on a pool thread.
                    writer.Write(JoinArgs(arguments));

                    // read result
                    return await Task.Run(() => new System.IO.BinaryReader(_pipe, System.Text.Encoding.UTF8, true).ReadInt32());
                }
                finally
                {
                    // Clearing the flag in finally lets the host be used again even after
                    // elevation, connection or pipe I/O failed.
                    _pending = false;
                }
            }

            /// <summary>
            /// Sends Exit so the server's loop stops; leaveOpen keeps the writer's disposal from
            /// closing the pipe before it is disposed explicitly.
            /// </summary>
            void DisposePipe()
            {
                if (_pipe != null)
                {
                    using (var writer = new System.IO.BinaryWriter(_pipe, System.Text.Encoding.UTF8, true))
                    {
                        writer.Write((int)Program.Commands.Exit);
                    }

                    _pipe.Dispose();
                    _pipe = null;
                }
            }

            public void Dispose()
            {
                DisposePipe();
                _elevator = null;
            }
        }

        #endregion

        /// <summary>
        /// Checks the current token, so under UAC a non-elevated administrator normally fails this
        /// test and gets the forwarding host.
        /// </summary>
        static bool IsAdmin()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Returns the direct host when already in the Administrators role and otherwise the
        /// pipe-forwarding host; callers own the result and should dispose it.
        /// </summary>
        public static IElevatedHost CreateHost() => IsAdmin()
            ? (IElevatedHost)new SimpleHost()
            : new ElevatedHost();
    }
}
