/*
 * Starts helper processes. StartServerProcess launches an executable with no window and can add
 * environment variables and capture stdout and stderr line by line through the given handlers.
 * StartSystray launches the debugger tray UI, passing it the server URL, the server process id and
 * the name of a mutex that the calling thread holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Renvilia.PHP.Nodes.Environments
{
    public class ProcessUtils
    {
        /// <summary>
        /// Stats process and returns it.
        /// </summary>
        public static Process StartServerProcess(string exe, string /*nullable*/cwd, string arguments, IDictionary<string, string> envvars, DataReceivedEventHandler standardOutputHandler = null, DataReceivedEventHandler errorOutputHandler = null)
        {
            // start process
            var process = new Process();
            process.StartInfo = new ProcessStartInfo(exe, arguments)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                WorkingDirectory = cwd ?? Path.GetDirectoryName(exe),
                UseShellExecute = false
            };

            if (envvars != null)
            {
                foreach (var envvar in envvars)
                {
                    process.StartInfo.EnvironmentVariables[envvar.Key] = envvar.Value;
                }
            }

            // let OS to start the PHP process, if there is no handler and no environment variable
            process.StartInfo.UseShellExecute = (standardOutputHandler == null && errorOutputHandler == null && (envvars == null || envvars.Count == 0));

            if (standardOutputHandler != null)
            {
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += standardOutputHandler;
            }
            if (errorOutputHandler != null)
            {
                process.StartInfo.RedirectStandardError = true;
                process.ErrorDataReceived += errorOutputHandler;
            }

            // Start returns false when no new process was started, and that case is turned into an
            // exception naming the command line.
            if (!process.Start())
            {
                throw new Exception($"{Path.GetFileName(exe)} could not be started.\nDetails:{process.StartInfo.FileName} {process.StartInfo.Arguments}");
            }

            // Asynchronous reading can begin only after Start and only for redirected streams. The
            // handlers then receive each line on background threads.
            if (process.StartInfo.RedirectStandardOutput)
            {
                process.BeginOutputReadLine();
            }
            if (process.StartInfo.RedirectStandardError)
            {
                process.BeginErrorReadLine();
            }
            return process;
        }

        public static Process StartSystray(string serverUrl, int serverPid, out Mutex closeMutex)
        {
            var debugUIProccess = typeof(global::PHP.Debugger.Systray.frmMain).Assembly.Location;
            // A fresh GUID makes the mutex name unique per call, and the Global\ prefix makes it
            // visible across sessions.
            var mutexName = "PHPT+WAITCLOSE+" + Guid.NewGuid().ToString();

            closeMutex = new Mutex(false, @"Global\" + mutexName);
            // The calling thread takes ownership before the tray starts, so the mutex stays held
            // until that thread releases it.
            closeMutex.WaitOne();

            return Process.Start(debugUIProccess, string.Format("\\url:\"{0}\" \\pid:{1} \\mutex:\"{2}\"", serverUrl, serverPid, mutexName));
        }
    }
}
