using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    /// <summary>
    /// Starts a process whose standard input and output the caller reads and writes.
    /// </summary>
    internal static class ProcessIO
    {
        /// <summary>
        /// Starts <paramref name="executable"/> with the arguments (empty ones left out, ones with
        /// spaces quoted) in <paramref name="workingDirectory"/>, with the additional environment variables.
        /// </summary>
        public static IPhpProcess Run(string executable, string[] arguments, string workingDirectory, IEnumerable<KeyValuePair<string, string>> env = null)
        {
            var psi = new ProcessStartInfo(executable, string.Join(" ", arguments.Where(a => !string.IsNullOrEmpty(a)).Select(Quote)))
            {
                WorkingDirectory = workingDirectory ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };

            if (env != null)
            {
                foreach (var pair in env)
                {
                    psi.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }

            return new PhpProcess(Process.Start(psi));
        }

        static string Quote(string arg) => arg.IndexOf(' ') >= 0 && !(arg.Length >= 2 && arg[0] == '"' && arg[arg.Length - 1] == '"') ? "\"" + arg + "\"" : arg;

        sealed class PhpProcess : IPhpProcess
        {
            readonly Process _process;

            public PhpProcess(Process process)
            {
                _process = process ?? throw new ArgumentNullException(nameof(process));
            }

            public StreamWriter InputStream => _process.StandardInput;

            public StreamReader OutputStream => _process.StandardOutput;

            public bool Exited => _process.HasExited;

            /// <summary>
            /// Ends the process if it still runs.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (!_process.HasExited)
                    {
                        _process.Kill();
                    }
                }
                catch (InvalidOperationException)
                {
                    // exited meanwhile
                }

                _process.Dispose();
            }
        }
    }

    internal static class FileSystem
    {
        /// <summary>
        /// Whether a file or directory exists at the path; an invalid path gives <c>false</c>.
        /// </summary>
        public static bool PathFileExists(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                var full = Environment.ExpandEnvironmentVariables(path);
                return File.Exists(full) || Directory.Exists(full);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
