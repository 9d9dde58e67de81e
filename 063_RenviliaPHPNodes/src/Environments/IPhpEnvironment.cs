using System.Collections.Generic;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// A PHP environment a project runs in.
    /// </summary>
    public interface IPhpEnvironment
    {
        /// <summary>
        /// Kind, host and PHP version of the environment.
        /// </summary>
        PhpEnvironmentId Id { get; }

        /// <summary>
        /// The environment's PHP is present on this machine (an environment that is not is offered for installation).
        /// </summary>
        bool IsInstalled { get; }

        /// <summary>
        /// The PHP configuration, or <c>null</c> if not known.
        /// </summary>
        IPhpConfiguration Configuration { get; }

        /// <summary>
        /// Starts and stops the environment's server, or <c>null</c> where the environment runs on its own.
        /// </summary>
        IPhpEnvironmentLauncher Launcher { get; }

        /// <summary>
        /// Runs a script with the PHP of this environment.
        /// </summary>
        /// <param name="scriptPath">Path to the script to be executed.</param>
        /// <param name="scriptArguments">Additional arguments of the script.</param>
        /// <param name="env">Additional environment variables.</param>
        IPhpProcess RunScript(string scriptPath, string scriptArguments = null, IEnumerable<KeyValuePair<string, string>> env = null);

        /// <summary>
        /// Checks the environment and lists its issues (none when it is ready).
        /// </summary>
        IEnumerable<IEnvironmentIssue> Validate();
    }

    /// <summary>
    /// Configuration of the PHP of an environment.
    /// </summary>
    public interface IPhpConfiguration
    {
        /// <summary>
        /// <c>short_open_tag</c>, or <c>null</c> if not known.
        /// </summary>
        bool? AllowShortTags { get; }

        /// <summary>
        /// The loaded extensions.
        /// </summary>
        IList<string> Extensions { get; }

        /// <summary>
        /// Path of <c>php.ini</c>, or <c>null</c>.
        /// </summary>
        string PhpIniFile { get; }

        /// <summary>
        /// Path of the PHP error log, or <c>null</c>.
        /// </summary>
        string PhpErrorLogFile { get; }
    }

    /// <summary>
    /// Kind of a PHP environment: the kind of application, or the host it runs in.
    /// </summary>
    public enum EnvironmentType
    {
        Web,
        Console,
        WebService,
        Library,
        Windows,

        /// <summary>
        /// PHP command line.
        /// </summary>
        CLI,

        IIS,

        /// <summary>
        /// A server on another machine.
        /// </summary>
        Remote,

        /// <summary>
        /// A server on this machine.
        /// </summary>
        Local,

        /// <summary>
        /// The development PHP shipped with the tools.
        /// </summary>
        PHPDev,

        /// <summary>
        /// The PHP built-in web server on a virtual localhost address.
        /// </summary>
        VirtualLocalhost,

        /// <summary>
        /// A running instance of a server.
        /// </summary>
        Instance,

        GUI,

        dotNET,

        /// <summary>
        /// No server, only the built-in functions of PHP (language server).
        /// </summary>
        BuiltInFunctions,

        WebApplication = Web,
        ConsoleApplication = Console,
    }

    /// <summary>
    /// Targets of environments that run on another machine.
    /// </summary>
    public enum KnownEnvironmentEnum
    {
        /// <summary>
        /// A remote server reached by its URL only.
        /// </summary>
        RemoteExternal,

        /// <summary>
        /// A remote server whose files are mapped to local paths.
        /// </summary>
        RemoteMapped,
    }

    /// <summary>
    /// Failure of the Web Platform Installer while it installs an environment.
    /// </summary>
    public class WebPlatformException : System.Exception
    {
        /// <summary>
        /// The installer's log of the failure, or <c>null</c>.
        /// </summary>
        public string LogPath { get; }

        public WebPlatformException(string message, string logPath, System.Exception innerException = null)
            : base(message, innerException)
        {
            LogPath = logPath;
        }
    }

    /// <summary>
    /// Where the output of an environment comes from.
    /// </summary>
    public enum EnvironmentOutputSource
    {
        /// <summary>
        /// Standard output and error of the process.
        /// </summary>
        ProcessOutput,

        /// <summary>
        /// Messages of the environment.
        /// </summary>
        Normal,

        /// <summary>
        /// Errors of the environment.
        /// </summary>
        Error,

        /// <summary>
        /// The PHP error log.
        /// </summary>
        PhpLog,
    }
}
