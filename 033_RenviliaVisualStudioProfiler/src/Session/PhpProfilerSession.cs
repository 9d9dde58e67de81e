/*
 * Runs a PHP script under Xdebug profiling in a hidden process and exposes the profile files it
 * writes. CheckAsync runs the interpreter with -v, reports the PHP version and records the Xdebug
 * version, which Start later reads to choose Xdebug 2 or Xdebug 3 settings; without it Xdebug 3
 * settings are used. Start creates the output folder, saves the launch profile there, launches PHP
 * with its output forwarded to the progress reporter, and keeps the process in a field that
 * IsRunning and Stop read. ProfilingOutputs lists files in the output folder whose names start
 * with the same prefix Start gives Xdebug.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PHP.Project.Immutable.Profiler;

namespace Renvilia.VisualStudio.Profiler.Session
{
    /// <summary>
    /// Implementation of the profiling session running the PHP process.
    /// </summary>
    internal class PhpProfilerSession : IPhpProfilerSession
    {
        /// <summary>
        /// Underlying profiling session configuration.
        /// </summary>
        public PhpProfilerLaunchProfile Profile { get; }

        /// <summary>
        /// Output directory path where the profiling is being stored.
        /// </summary>
        public string OutputPath { get; }

        public string Name { get; }

        /// <summary>
        /// Prefix of the profiling output file.
        /// </summary>
        static string OutputFilePrefix => "req";

        /// <summary>
        /// Enumerates current profiling files within the session.
        /// </summary>
        public IEnumerable<string> ProfilingOutputs
        {
            get
            {
                // A missing folder yields an empty sequence instead of an exception, for example
                // before Start has created it.
                if (Directory.Exists(this.OutputPath))
                {
                    // The pattern uses the prefix that Start passes in Xdebug's
                    // profiler_output_name, so files Xdebug names are listed; only the top folder
                    // is searched.
                    return Directory.EnumerateFiles(this.OutputPath, $"{OutputFilePrefix}*", SearchOption.TopDirectoryOnly);
                }
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Whether underlying PHP process is still running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                // Any exception from HasExited is reported as not running; this also covers the
                // process having been disposed by the Exited handler set in Start.
                try
                {
                    return _process != null && !_process.HasExited;
                }
                catch
                {
                    return false;
                }
            }
        }

        public PhpProfilerSession(string name, PhpProfilerLaunchProfile profile, string path, IProgress<string> progress)
        {
            _progress = progress;
            this.Name = name;
            this.Profile = profile;
            this.OutputPath = path;
        }

        /// <summary>
        /// Runs the interpreter once and returns its standard output, or null when it has not
        /// exited within 5 seconds, in which case it is killed. The token is checked only before
        /// the process starts.
        /// </summary>
        private async Task<string> Run(string arguments, CancellationToken token = default)
        {
            var p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = this.Profile.PhpExecutable,
                    Arguments = arguments,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    Verb = "runas",
                }
            };

            token.ThrowIfCancellationRequested();

            _progress?.Report($"> \"{p.StartInfo.FileName}\" {p.StartInfo.Arguments}");

            p.Start();

            // Blocks the calling thread for up to 5000 ms; output is read only after the process
            // has exited.
            if (p.WaitForExit(5000))
            {
                var output = await p.StandardOutput.ReadToEndAsync();
                p.Close();
                return output;
            }
            else
            {
                _progress?.Report("> process timeout, cancelling ...");

                p.Kill();
                return null;
            }
        }

        /// <summary>
        /// Asynchronously checks the profiling session is ready to execute PHP.
        /// </summary>
        public async Task<bool> CheckAsync(CancellationToken token)
        {
            // A null output (timeout) skips both checks and still returns true, leaving the Xdebug
            // version unset, so Start then uses Xdebug 3 settings.
            var output = await Run("-v", token);
            if (output != null)
            {
                // Group 1 holds the version text after "PHP ", e.g. "8.1.2" from "PHP 8.1.2
                // (cli)".
                var m = s_php_version.Match(output);
                if (m.Success)
                {
                    this._progress?.Report("PHP: " + m.Groups[1].Value);
                }
                else
                    throw new InvalidOperationException("Unexpected error, php -v returned an unpected output: \n" + output);

                // The pattern expects text such as "with Xdebug v3.1.0"; its absence throws, since
                // profiling needs the extension.
                m = s_xdebug_version.Match(output);
                if (m.Success)
                {
                    _xdebug_version = m.Groups[1].Value;
                    this._progress?.Report("Xdebug: " + _xdebug_version);
                }
                else
                    throw new InvalidOperationException("Xdebug extension not loaded. Please ensure, you have Xdebug installed.");
            }

            return true;
        }

        static readonly Regex s_php_version = new Regex("PHP\\s([\\d\\.a-z\\-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        static readonly Regex s_xdebug_version = new Regex(@"with Xdebug v([\d\.a-z\-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Set by Start, cleared by Stop after a successful Kill, and read by IsRunning.
        /// </summary>
        Process _process;

        /// <summary>
        /// Starts hidden process executing profiled PHP.
        /// </summary>
        public bool Start()
        {
            bool enableProfilerAPI;
            if (!Directory.Exists(this.Profile.WorkingPath))
                throw new InvalidOperationException($"Project directory '{this.Profile.WorkingPath}' does not exist.");

            // output directory
            try
            {
                // Failures are ignored here; if the folder still does not exist, the WriteAllText
                // below throws instead.
                Directory.CreateDirectory(OutputPath);
            }
            catch
            {
            }

            // copy launch profile to the output directory for easier debugging
            File.WriteAllText(Path.Combine(OutputPath, PhpProfilerLaunchProfile.DefaultJsonFileName), JsonSerializer.Serialize(this.Profile), Encoding.UTF8);

            // Only a version starting with "2" selects Xdebug 2; a null or empty version, e.g.
            // when CheckAsync was not run or timed out, selects Xdebug 3.
            if (!string.IsNullOrEmpty(_xdebug_version) && _xdebug_version[0] == '2')
            {
                // Xdebug 2.x
                enableProfilerAPI = false;
            }
            else
            {
                // Xdebug 3.x
                enableProfilerAPI = true;
            }

            // Output folder and file name pattern come first; the "req" prefix here is what
            // ProfilingOutputs filters on.
            var args = new List<string>(capacity: 12)
            {
                $"-dxdebug.output_dir=\"{this.OutputPath}\"",
                $"-dxdebug.profiler_output_name={OutputFilePrefix}_%u_%r_%R",  // %u -> unique 13 chars, %t -> POSIX timestamp
                $"-dxdebug.profiler_append=0",  // overwrite
            };

            if (enableProfilerAPI)
            {
                // Xdebug 3 settings: profile mode, with profiling started for each request.
                args.Add(@"-dxdebug.mode=profile");
                args.Add(@"-dxdebug.start_with_request=1");
            }
            else if (_xdebug_version[0] == '2')
            {
                args.Add("-dxdebug.profiler_enable=1");
                args.Add("-dxdebug.remote_autostart=1");
            }
            else
                throw new InvalidOperationException($"Unrecognized Xdebug version '{this._xdebug_version}'");

            // Profile arguments are split on single spaces and rejoined with spaces, so they reach
            // the command line as written, after the Xdebug options.
            args.AddRange(this.Profile.PhpArguments.Split(' '));

            _process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = this.Profile.PhpExecutable,
                    WorkingDirectory = this.Profile.WorkingPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Arguments = string.Join(" ", args),
                    UseShellExecute = false,    // required for redirecting foutput
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    Verb = "runas",
                },
                EnableRaisingEvents = true
            };

            // The process is disposed as soon as it exits, so later IsRunning calls go through its
            // catch and report false.
            _process.Exited += (o, e) => ((Process)o).Dispose();

            // Each standard output line is forwarded with a "php> " prefix; lines only arrive
            // after BeginOutputReadLine.
            _process.OutputDataReceived += (o, e) =>
            {
                _progress?.Report($"php> {e.Data}");
            };

            _progress?.Report($"> \"{_process.StartInfo.FileName}\" {_process.StartInfo.Arguments}");

            // Asynchronous reading starts only after a successful start, since it needs a running
            // process with redirected output.
            if (_process.Start())
            {
                _process.BeginOutputReadLine();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Stops the profiling process if running.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Nothing happens when no process was started or it has ended; any exception from
                // HasExited or Kill is ignored, and the field is cleared only after Kill returns.
                if (_process != null && !_process.HasExited)
                {
                    _progress?.Report($"> Stopping Profiling Session ...");
                    _process.Kill();
                    _process = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Set by CheckAsync from the php -v output; Start reads its first character.
        /// </summary>
        string _xdebug_version;
        readonly IProgress<string> _progress;
    }
}
