using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.ProjectEvents.External
{
    /// <summary>
    /// One cmd.exe session in a working directory; lines given to <see cref="Exec"/> run in order
    /// in that same session, so "cd" and "set" carry over to the following lines.
    /// </summary>
    public sealed class CmdRunner : IDisposable
    {
        readonly Process _process;

        /// <summary>
        /// Raised for every line the commands write to standard output or standard error.
        /// </summary>
        public event EventHandler<string> OutputHandler;

        public CmdRunner(string workingDirectory, IEnumerable<KeyValuePair<string, string>> environment)
        {
            var info = new ProcessStartInfo("cmd.exe", "/Q")
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            if (environment != null)
            {
                foreach (var pair in environment)
                {
                    info.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }

            _process = new Process { StartInfo = info, EnableRaisingEvents = true };
            _process.OutputDataReceived += (s, e) => OutputHandler?.Invoke(this, e.Data);
            _process.ErrorDataReceived += (s, e) => OutputHandler?.Invoke(this, e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Queues a command line to the session.
        /// </summary>
        public void Exec(string line)
        {
            _process.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Ends the session after the queued lines and returns its exit code, the error level of the
        /// last command. Cancellation kills the session; its exit code is returned then.
        /// </summary>
        public async Task<int> ExitAsync(CancellationToken cancellation)
        {
            _process.StandardInput.WriteLine("exit %ERRORLEVEL%");
            _process.StandardInput.Close();

            var exited = new TaskCompletionSource<bool>();
            _process.Exited += (s, e) => exited.TrySetResult(true);
            if (_process.HasExited)
            {
                exited.TrySetResult(true);
            }

            using (cancellation.Register(Kill))
            {
                await exited.Task.ConfigureAwait(false);
            }

            // waits for the redirected output to be read to its end
            _process.WaitForExit();
            return _process.ExitCode;
        }

        void Kill()
        {
            try
            {
                if (!_process.HasExited) _process.Kill();
            }
            catch (InvalidOperationException)
            {
                // exited meanwhile
            }
        }

        public void Dispose()
        {
            Kill();
            _process.Dispose();
        }
    }
}
