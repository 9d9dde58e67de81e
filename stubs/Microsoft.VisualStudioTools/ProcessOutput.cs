// Stand-in: only the members that the project calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Microsoft.VisualStudioTools.Infrastructure
{
    public sealed class ProcessOutput : IDisposable
    {
        readonly Process _process;

        ProcessOutput(Process process)
        {
            _process = process;
        }

        /// <summary>
        /// Starts a process; its output and error lines go to the redirector, if one is given.
        /// </summary>
        public static ProcessOutput Run(string filename, IEnumerable<string> arguments, string workingDirectory, IEnumerable<KeyValuePair<string, string>> env, bool visible, Redirector redirector)
        {
            var psi = new ProcessStartInfo(filename, string.Join(" ", (arguments ?? Enumerable.Empty<string>()).Where(a => a != null).Select(QuoteSingleArgument)))
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = !visible,
                RedirectStandardOutput = redirector != null,
                RedirectStandardError = redirector != null,
            };

            foreach (var kv in env ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                psi.EnvironmentVariables[kv.Key] = kv.Value;
            }

            var process = new Process { StartInfo = psi };
            if (redirector != null)
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null) redirector.WriteLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) redirector.WriteErrorLine(e.Data); };
            }

            process.Start();
            if (redirector != null)
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            return new ProcessOutput(process);
        }

        /// <summary>
        /// Exit code of the process; <c>null</c> while it runs.
        /// </summary>
        public int? ExitCode => _process.HasExited ? _process.ExitCode : (int?)null;

        /// <summary>
        /// Waits until the process and its redirected output end.
        /// </summary>
        public void Wait() => _process.WaitForExit();

        public void Dispose() => _process.Dispose();

        /// <summary>
        /// Quotes an argument for a Windows command line so that it is read back as one argument:
        /// an argument without white space or quotes, or one already enclosed in quotes, stays as
        /// it is; otherwise it is enclosed in quotes, inner quotes are escaped, and the backslashes
        /// before a quote or the closing quote are doubled.
        /// </summary>
        public static string QuoteSingleArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return "\"\"";
            }

            if (arg.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0 || (arg.Length > 1 && arg[0] == '"' && arg[arg.Length - 1] == '"'))
            {
                return arg;
            }

            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var ch in arg)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (ch == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                backslashes = 0;
                sb.Append(ch);
            }

            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
