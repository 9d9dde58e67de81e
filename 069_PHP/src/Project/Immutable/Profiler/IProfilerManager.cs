using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PHP.Project.Immutable.Profiler
{
    /// <summary>
    /// A profiling run; after Stop, IsRunning is expected to report false.
    /// </summary>
    public interface IPhpProfilerSession
    {
        /// <summary>
        /// Gets configuration of the session.
        /// </summary>
        PhpProfilerLaunchProfile Profile { get; }

        /// <summary>
        /// Gets the display name of the session.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets path corresponding to the output of the profiler.
        /// </summary>
        string OutputPath { get; }

        /// <summary>
        /// Gets collection of profiling outputs processed by the profiler.
        /// </summary>
        IEnumerable<string> ProfilingOutputs { get; }

        /// <summary>
        /// Gets value indicating whether the session is still running.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Stops the session, terminates the process.
        /// </summary>
        void Stop();
    }

    /// <summary>
    /// Starts, restores and shows profiling sessions. CurrentSession may be null when no session
    /// exists.
    /// </summary>
    public interface IPhpProfilerSessionService
    {
        /// <summary>
        /// Environment directory path, used also for storing session data.
        /// </summary>
        string StorageDirectory { get; }

        /// <summary>
        /// Current session, which may no longer be running.
        /// </summary>
        IPhpProfilerSession CurrentSession { get; }

        /// <summary>
        /// Progress receives status text; the cancellation token defaults to none.
        /// </summary>
        Task<IPhpProfilerSession> LaunchProfiling(PhpProfilerLaunchProfile profile, IProgress<string> progress, System.Threading.CancellationToken cancellation = default);

        /// <summary>
        /// Rebuilds a session from a path previously used as an output location.
        /// </summary>
        IPhpProfilerSession RestoreSession(string path);

        /// <summary>
        /// Returns whether the view was opened.
        /// </summary>
        bool OpenProfilingView(string fname, string title);
    }
}
