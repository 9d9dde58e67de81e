/*
 * Models one php.exe as a CLI environment for a project: it identifies the interpreter, exposes
 * php.ini-backed settings, builds command-line arguments and runs scripts. GetRuntimeArgs joins
 * the project's own interpreter arguments with the forced ones from GetForcedRuntimeArgs. In debug
 * mode the forced ones add Xdebug directives chosen by what TryGetPhpSettings reads from php.ini.
 * Hashing and equality go through Id, whose version comes from the executable's version resource
 * and is cached after the first read. PhpProjectConfigurationRequirements carries the project's
 * required extension DLL names into Validate.
 */
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Nodes.Environments.Config;
using Renvilia.PHP.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PHP.Project.Immutable;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    /// <summary>
    /// Represents an immutable environment configuration that can be associated with a project.
    /// </summary>
    class CliEnvironment : IPhpEnvironment, IPhpEnvironmentLauncher, IPhpConfiguration, ICliEnvironmentLauncher, IWellKnownPhpEnvironment
    {
        public IProjectFolder Project { get; }

        /// <summary>
        /// Full interpreter path; the constructor guarantees its file name is php.exe in any letter
        /// case.
        /// </summary>
        protected readonly string _phpPath;

        /// <summary>
        /// php.ini reader for this interpreter; both directive wrappers, PhpIniFile, the Xdebug
        /// lookups and Validate all go through this one object.
        /// </summary>
        private readonly PhpPureConfiguration _config;

        private readonly IniDirectiveValue<bool> _short_open_tag;

        private readonly IniDirectiveValue<string> _error_log;

        /// <summary>
        /// Casted version based on PhpExe file version info.
        /// </summary>
        private System.Version _phpVersion;

        public CliEnvironment(IProjectFolder project, string phpExePath)
        {
            if (phpExePath == null)
            {
                throw new ArgumentNullException("phpExePath");
            }

            // The check is case-insensitive on the file name only, so C:\PHP\PHP.EXE passes while
            // C:\PHP\php-cgi.exe throws.
            if (!Path.GetFileName(phpExePath).Equals("php.exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("phpExePath");
            }

            Project = project ?? throw new ArgumentNullException("project");
            _phpPath = phpExePath;

            // Built after the path checks so the configuration and the two directive wrappers
            // always refer to a php.exe-named path.
            _config = new PhpPureConfiguration(_phpPath);
            _short_open_tag = new IniDirectiveValue<bool>(_config, "short_open_tag");
            _error_log = new IniDirectiveValue<string>(_config, "error_log");
        }

        #region IEnvironment

        /// <summary>
        /// Hashing goes through Id, so the first call reads the php.exe version resource via
        /// RuntimeVersion.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode();

        public override bool Equals(object obj)
        {
            // Needs the exact same runtime type plus equal hash codes, so a WebPICliEnvironment
            // never equals a plain CliEnvironment at the same path.
            return obj != null && obj.GetType() == GetType() && GetHashCode() == obj.GetHashCode();
        }

        /// <summary>
        /// A new value on each access, built from type, name, runtime name, version and path.
        /// </summary>
        public PhpEnvironmentId Id => new PhpEnvironmentId(Type, Name, RuntimeName, RuntimeVersion, RuntimePath);

        public event EventHandler<EnvironmentOutputEventArgs> OutputDataReceived;

        public EnvironmentType Type => EnvironmentType.CLI;

        public IPhpConfiguration Configuration => this;

        #endregion

        #region IPhpConfiguraion

        /// <summary>
        /// Null when short_open_tag has no value, letting callers tell an unset directive from one
        /// that is off.
        /// </summary>
        public bool? AllowShortTags => _short_open_tag.HasValue ? (bool?)_short_open_tag.Value : null;

        public IList<string> Extensions => throw new NotImplementedException();

        public string PhpIniFile => _config.TryGetPhpIniPath();

        public string PhpErrorLogFile => _error_log.Value;

        /// <summary>
        /// WebPICliEnvironment uses this to decide whether the file version can be read.
        /// </summary>
        public bool IsInstalled => FileSystem.PathFileExists(_phpPath);

        /// <summary>
        /// Unknown for a plain interpreter; WebPICliEnvironment overrides it with a value from its
        /// feed configuration.
        /// </summary>
        public virtual bool? Is64Bit => null;

        public virtual bool? IsDevelopment => null;
        #endregion

        #region IEnvironment.Launcher

        public string Name => ProjectProperties.KnownHost.CLI;

        public IPhpEnvironmentLauncher Launcher => this;

        public string RuntimeName => "PHP";

        /// <summary>
        /// Read once from the executable's version resource, then kept in _phpVersion for later
        /// calls.
        /// </summary>
        public virtual System.Version RuntimeVersion => _phpVersion ?? (_phpVersion = PhpVersion.ProductVersion(FileVersionInfo.GetVersionInfo(_phpPath)));

        /// <summary>
        /// The generated working directory.
        /// </summary>
        public string WorkingDirectory
        {
            get
            {
                var wd = Project.Settings.GetProperty<string>(ProjectProperties.WorkingDirectory);
                // A null setting gives the project folder itself; a relative one such as "bin"
                // gives ProjectDir\bin; a rooted one replaces ProjectDir entirely.
                return Path.Combine(Project.ProjectDir, wd ?? string.Empty);
            }
        }

        /// <summary>
        /// PhpExe Path on machine
        /// </summary>
        public string RuntimePath => _phpPath;

        /// <summary>
        /// User arguments come first, then forced ones, space-joined; e.g. "-n" plus the -c item
        /// gives -n "-cC:\php".
        /// </summary>
        public string GetRuntimeArgs(bool debug) => string.Join(" ", GetUserRuntimeArgs().Concat(GetForcedRuntimeArgs(debug)));

        /// <summary>
        /// A command line arguments.
        /// </summary>
        public string CmdArgs => Project.Settings.GetProperty<string>(ProjectProperties.CommandLineArguments);

        /// <summary>
        /// Falls back to 9003 when php.ini can't be read.
        /// </summary>
        public int XdebugPort => TryGetPhpSettings(out var port, out _, out _) ? port : 9003;

        #endregion

        IEnumerable<string> GetUserRuntimeArgs()
        {
            // User defined PHP arguments
            var php_options = Project.Settings.GetProperty<string>(ProjectProperties.InterpreterArguments);
            // Whitespace-only values are dropped; anything else is yielded as one item, not split
            // into separate arguments.
            if (!string.IsNullOrWhiteSpace(php_options))
            {
                yield return php_options;
            }
        }

        /// <summary>
        /// Retrieves Xdebug settings from php.ini.
        /// <c>hasXdebug2</c> tells whether Xdebug 2 is configured, <c>hasXdebug3</c> whether Xdebug 3 is configured.
        /// If <c>false</c> is returned, the settings could not be read and the port is set to 9003.
        /// </summary>
        bool TryGetPhpSettings(out int xdebugPort, out bool? hasXdebug2, out bool? hasXdebug3)
        {
            try
            {
                // Any exception while loading or querying the ini lands in the catch below.
                var ini = _config.GetPHPIniSettings();

                xdebugPort        = ini.GetXdebugRemotePort(out _);
                hasXdebug2        = ini.HasXdebug2();
                hasXdebug3        = ini.HasXdebug3();
            }
            catch (Exception e)
            {
                // The failure is recorded, then the outs get defaults so callers can still build a
                // command line.
                TrackHelpers.TrackException(e);

                xdebugPort        = 9003;
                hasXdebug2        = null;
                hasXdebug3        = null;
                return false;
            }

            return true;
        }

        internal IEnumerable<string> GetForcedRuntimeArgs(bool debug)
        {
            // -c makes PHP look for php.ini in the folder of php.exe; the quotes keep a path with
            // spaces as one argument, e.g. "-cC:\Program Files\PHP".
            yield return $"\"-c{Path.GetDirectoryName(_phpPath)}\"";

            if (debug)
            {
                // The result is ignored; on failure the outs are 9003, null and null, which the
                // checks below handle.
                TryGetPhpSettings(out int xdebugPort, out var hasXdebug2, out var hasXdebug3);

                // Xdebug3
                if (hasXdebug3.GetValueOrDefault()||(!hasXdebug2.HasValue||!hasXdebug2.Value)) {
                    // Reached when Xdebug 3 is configured or Xdebug 2 is not known to be, so an
                    // unreadable php.ini (hasXdebug2 null) still gets the Xdebug 3 directives.
                    yield return "-dxdebug.mode=debug";
                    yield return "-dxdebug.client_host=127.0.0.1";
                    yield return $"-dxdebug.client_port={xdebugPort}";
                    yield return "-dxdebug.start_with_request=yes";
                }

                // Xdebug2
                if (hasXdebug2.GetValueOrDefault()) {
                    // Independent of the block above, so when both versions report configured both
                    // directive sets are emitted.
                    yield return "-dxdebug.remote_enable=1";
                    yield return "-dxdebug.remote_handler=dbgp";
                    yield return "-dxdebug.remote_mode=req";
                    yield return "-dxdebug.remote_host=127.0.0.1";
                    yield return $"-dxdebug.remote_port={xdebugPort}";
                    yield return "-dxdebug.remote_autostart=1";
                }

                // Sent in every debug run, whichever Xdebug version matched.
                yield return "-dxdebug.idekey=" + Project.Settings.XdebugIdeKey(Project.ProjectDir);
            }

            // IncludePath
            var includePath = Project.Settings.GetProperty<string>(ProjectProperties.IncludePaths);
            if (!string.IsNullOrEmpty(includePath))
            {
                // Quoted as a whole so a list containing spaces stays one argument.
                yield return "\"-dinclude_path=" + includePath + "\"";
            }
        }

        #region Validate

        public virtual IEnumerable<IEnvironmentIssue> Validate()
        {
            // Requirements must be set before Validate, which checks against the current project's
            // required extensions.
            _config.SetRequirements(new PhpProjectConfigurationRequirements(Project));

            return _config.Validate();
        }

        #endregion

        #region Run

        public IPhpProcess RunScript(string scriptPath, string scriptArguments, IEnumerable<KeyValuePair<string, string>> env = null)
        {
            // Runs php.exe with -f, the script and its arguments as separate items, using the
            // project folder rather than WorkingDirectory as the process folder.
            return ProcessIO.Run(_phpPath, new[] { "-f", scriptPath, scriptArguments }, Project.ProjectDir, env);
        }

        /// <summary>
        /// No-op when nobody has subscribed.
        /// </summary>
        internal void FireOutputDataReceived(EnvironmentOutputEventArgs args) => OutputDataReceived?.Invoke(this, args);

        #endregion

        /// <summary>
        /// WebPICliEnvironment overrides this to true.
        /// </summary>
        public virtual bool IsWellKnown => false;
    }

    /// <summary>
    /// Immutable snapshot of what a project demands from the PHP configuration, handed to the
    /// configuration's Validate.
    /// </summary>
    public struct PhpProjectConfigurationRequirements : IPhpConfigurationRequirements
    {
        private readonly IEnumerable<string> _requiredExtensions;
        private readonly int? _xdebugPort;

        public PhpProjectConfigurationRequirements(IProjectFolder project)
        {
            if (project == null)
            {
                throw new ArgumentNullException(nameof(project));
            }
            
            // No port requirement is set from a project here.
            _xdebugPort = null;
            // Deferred Select: extension names map to DLL file names, e.g. "mbstring" becomes
            // php_mbstring.dll, and the project is queried again on each enumeration.
            _requiredExtensions = project.GetRequiredExtensions().Select(ext => $"php_{ext}.dll");
        }

        /// <summary>
        /// XDebug port from php.ini.
        /// </summary>
        public int? XdebugPort => _xdebugPort;

        /// <summary>
        /// List of extensions required by the project (the list of DLL filenames).
        /// </summary>
        public IEnumerable<string> Extensions => _requiredExtensions;
    }
}
