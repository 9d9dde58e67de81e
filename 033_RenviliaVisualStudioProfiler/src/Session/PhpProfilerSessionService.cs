/*
 * A MEF-exported service that keeps at most one current profiling session. LaunchProfiling stops
 * the previous session and creates a new one stored under a per-profile folder in the temp
 * directory. It then checks the new session before starting it. RestoreSession rebuilds a session
 * from a saved launch-profile JSON. OpenProfilingView parses a cachegrind file, validates it and
 * opens a view on the UI thread, sending any error to the profiler output pane.
 */
using Renvilia.PHP.Profiler.Cachegrind;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using Renvilia.VisualStudio.Profiler.OutputPane;
using Renvilia.VisualStudio.Profiler.ViewWindow;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using PHP.Project.Immutable.Profiler;
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Profiler.Session
{
    [Export(typeof(IPhpProfilerSessionService))]
    internal class PhpProfilerSessionService : IPhpProfilerSessionService, IDisposable
    {
        /// <summary>
        /// The invariant "s" format gives a sortable, culture-independent name: "Run " followed by
        /// yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        string CreateSessionName(DateTime created)
        {
            return "Run " + created.ToString("s", CultureInfo.InvariantCulture);
        }

        #region IPhpProfilerSessionService

        /// <summary>
        /// Gets currently active <see cref="IPhpProfilerSession"/>
        /// </summary>
        public IPhpProfilerSession CurrentSession => _session;
        /// <summary>
        /// Replaced by each launch and set to null by StopProfiling. Restored sessions are never
        /// stored here.
        /// </summary>
        PhpProfilerSession _session;

        /// <summary>
        /// Gets storage where profiler session can be serialized and restored later.
        /// </summary>
        public string StorageDirectory
        {
            get
            {
                // Each launch profile gets its own subfolder here, named after profile.Name.
                return Path.Combine(Path.GetTempPath(), "Renvilia", "Profiling");
            }
        }

        /// <summary>
        /// When profiling is on, stops the runner.
        /// Does nothing otherwise.
        /// </summary>
        public void StopProfiling()
        {
            if (this._session != null)
            {
                // stop and close session:
                _session.Stop();
                // Clearing the field makes a repeated stop or dispose do nothing.
                _session = null;
            }
        }

        public void Dispose()
        {
            // Disposal only stops the current session.
            this.StopProfiling();
        }

        /// <summary>
        /// Starts the profiling process.
        /// </summary>
        /// <returns>Task representing an asynchronnous operation.</returns>
        public async Task<IPhpProfilerSession> LaunchProfiling(PhpProfilerLaunchProfile profile, IProgress<string> progress, CancellationToken cancellation)
        {
            // stop any running profiling
            this.StopProfiling();

            // create new isolated session to run the Profiling
            _session = new PhpProfilerSession(this.CreateSessionName(DateTime.UtcNow), profile, Path.Combine(this.StorageDirectory, profile.Name), progress);

            // If the check or start fails, the failure is reported and rethrown, and the failed
            // session stays assigned to _session.
            try
            {
                // check the profiling
                await _session.CheckAsync(cancellation);

                // run
                progress.Report("Starting Profiling Session ...");

                // Reached only after CheckAsync completes without throwing.
                _session.Start();
            }
            catch (Exception ex)
            {
                progress.Report("Couldn't start process: " + ex.Message);
                throw;
            }

            // done
            return _session;
        }

        /// <summary>
        /// Tries to open previous profiling session at specified path.
        /// </summary>
        public IPhpProfilerSession RestoreSession(string path)
        {
            // A folder without the saved profile JSON is treated as no session, and null is
            // returned.
            var profileFile = Path.Combine(path, PhpProfilerLaunchProfile.DefaultJsonFileName);
            if (File.Exists(profileFile))
            {
                try
                {
                    var profile = JsonSerializer.Deserialize<PhpProfilerLaunchProfile>(File.ReadAllText(profileFile));
                    // The session name comes from the profile file's creation time, and no
                    // progress reporter is passed.
                    return new PhpProfilerSession(this.CreateSessionName(File.GetCreationTimeUtc(profileFile)), profile, path, null);
                }
                catch
                {
                    // Any read, deserialisation or construction failure is logged and skipped, so
                    // the method returns null instead of throwing.
                    ProfilerOutputPane.GetOrCreatePane().WriteLine($"Error restoring session '{profileFile}', skipping.");
                }
            }

            return null;
        }

        public bool OpenProfilingView(ICachegrindFile model, string title)
        {
            // Runs the window opening on the UI thread and returns its result.
            return ShellUtils.GetUIThread().Invoke(() => ProfilerViewWindowPane.OpenProfilingView(model, title));
        }

        public bool OpenProfilingView(string fname, string title)
        {
            var output = ProfilerOutputPane.GetOrCreatePane();

            // Writes message to output.
            output.WriteLine("> Opening profiling '" + fname + "' ...");

            try
            {
                // A null model, zero roots or a missing "events" header each become an
                // InvalidDataException. They all share the catch below.
                var model = CachegrindFileParser.Parse(fname);

                if (model == null)
                {
                    throw new InvalidDataException("File '" + fname + "' could not be parsed.");
                }
                else if (model.Roots.Count == 0)
                {
                    throw new InvalidDataException("Invalid file, no functions found.");
                }
                else if (!model.TryGetHeader("events", out var events))
                {
                    throw new InvalidDataException("Invalid file, no 'events' found.");
                }

                return OpenProfilingView(model, title);
            }
            catch (Exception ex)
            {
                // Writes message to output.
                output.WriteLine("Error: " + ex.Message);

                // Shows the output panel.
                OutputPaneProvider.ShowOutputPane();

                // Errors are reported in the output pane, which is made visible, and false is
                // returned instead of throwing.
                return false;
            }
        }

        #endregion
    }
}
