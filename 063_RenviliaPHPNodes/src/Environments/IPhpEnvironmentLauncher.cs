using System.Collections.Generic;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// Starts what an environment runs (<see cref="IWebEnvironmentLauncher"/> a web server,
    /// <see cref="ICliEnvironmentLauncher"/> the PHP command line).
    /// </summary>
    public interface IPhpEnvironmentLauncher
    {
    }

    /// <summary>
    /// What to end when debugging stops.
    /// </summary>
    public enum KillOnStopEnum
    {
        /// <summary>
        /// Nothing: the server stays running.
        /// </summary>
        NotNecessary = 0,

        /// <summary>
        /// The debugged process.
        /// </summary>
        Process = 1,

        /// <summary>
        /// The environment ends its server itself (<see cref="IWebEnvironmentLauncher.CloseServer"/>).
        /// </summary>
        ControlledByEnvironment = 2,
    }

    /// <summary>
    /// Launches the web server of an environment.
    /// </summary>
    public interface IWebEnvironmentLauncher : IPhpEnvironmentLauncher, IPathMappingProvider
    {
        KillOnStopEnum KillOnStop { get; }

        /// <summary>
        /// Whether the browser has to ask for a debug session with the <c>XDEBUG_SESSION_START</c> query.
        /// </summary>
        bool RequiresXdebugQueryParameter { get; }

        /// <summary>
        /// Root URL of the server.
        /// </summary>
        string RemoteUrl { get; }

        /// <summary>
        /// Port Xdebug connects to.
        /// </summary>
        int XdebugPort { get; }

        /// <summary>
        /// Starts the server if it does not run yet.
        /// </summary>
        /// <returns>Id of the server process.</returns>
        int LaunchServer();

        void CloseServer();
    }

    /// <summary>
    /// Runs scripts on the PHP command line.
    /// </summary>
    public interface ICliEnvironmentLauncher : IPhpEnvironmentLauncher
    {
        /// <summary>
        /// Directory the script runs in.
        /// </summary>
        string WorkingDirectory { get; }

        /// <summary>
        /// Path of the PHP executable.
        /// </summary>
        string RuntimePath { get; }

        /// <summary>
        /// Arguments of the PHP executable (before the script).
        /// </summary>
        string GetRuntimeArgs(bool debug);

        /// <summary>
        /// Arguments of the script.
        /// </summary>
        string CmdArgs { get; }

        /// <summary>
        /// Port Xdebug connects to.
        /// </summary>
        int XdebugPort { get; }
    }

    /// <summary>
    /// Maps local paths to the paths the server sees.
    /// </summary>
    public interface IPathMappingProvider
    {
        /// <summary>
        /// Pairs of local and remote root paths, or <c>null</c> when no mapping is used.
        /// </summary>
        IEnumerable<string[]> GetPathMapping();
    }
}
