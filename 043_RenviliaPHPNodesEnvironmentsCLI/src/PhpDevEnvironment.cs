/*
 * Presents a CLI PHP runtime as the virtual-localhost development server environment by forwarding
 * runtime, configuration and validation queries to the wrapped CliEnvironment. The launcher is
 * created on first access to Launcher and is the only resource this class owns; Dispose releases
 * it. The launcher reports server output back through FireOutputDataReceived, which raises
 * OutputDataReceived to whoever subscribed to this environment.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;
using PHP.Project.Immutable;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    /// <summary>
    /// PHP development built-in web-server environment.
    /// </summary>
    internal class PhpDevEnvironment : IPhpEnvironment, IPhpConfiguration, IWellKnownPhpEnvironment, IDisposable
    {
        readonly CliEnvironment _cli;

        /// <summary>
        /// An name of this environment.
        /// </summary>
        public static string BuiltinName => (string)ProjectProperties.KnownHost.PHPDev;

        /// <summary>
        /// Gets duplicated <see cref="CliEnvironment"/> artifacts.
        /// </summary>
        public CliEnvironment CliEnv => _cli;

        public IProjectFolder Project => _cli.Project;

        public static readonly Version MinPhpVersion = new Version(5, 4);

        public PhpDevEnvironment(CliEnvironment cli)
        {
            _cli = cli;
        }

        public override int GetHashCode()
        {
            // Hashes a freshly built Id, so the hash follows the wrapped CLI environment's current
            // runtime name, version and path.
            return Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Equality needs the same runtime type and equal Id hash codes; nothing else is
            // compared.
            return obj != null && obj.GetType() == this.GetType() && GetHashCode() == obj.GetHashCode();
        }

        #region IPhpEnvironment

        public PhpEnvironmentId Id
        {
            get
            {
                // Built anew on every read rather than cached, so it reflects the CLI
                // environment's values at that moment.
                return new PhpEnvironmentId(
                    this.Type,
                    this.Name, this.RuntimeName, this.RuntimeVersion, _cli.RuntimePath
                    );
            }
        }

        public EnvironmentType Type => EnvironmentType.VirtualLocalhost;

        public string Name => BuiltinName;

        PhpDevEnvironmentLauncher _launcher;

        /// <summary>
        /// Created lazily and reused; after Dispose clears it, the next read creates a fresh
        /// launcher.
        /// </summary>
        public IPhpEnvironmentLauncher Launcher => _launcher ?? (_launcher = new PhpDevEnvironmentLauncher(this));

        public bool IsInstalled => _cli.IsInstalled;

        public string RuntimeName => _cli.RuntimeName;

        public Version RuntimeVersion => _cli.RuntimeVersion;

        public event EventHandler<EnvironmentOutputEventArgs> OutputDataReceived;

        #endregion

        #region IPhpConfiguration

        public IPhpConfiguration Configuration => this;

        public bool? AllowShortTags => _cli.AllowShortTags;

        public IList<string> Extensions => _cli.Extensions;

        public int XdebugPort => _cli.XdebugPort;

        public string PhpIniFile => _cli.Configuration.PhpIniFile;

        public string PhpErrorLogFile => _cli.PhpErrorLogFile;

        #endregion

        public IEnumerable<IEnvironmentIssue> Validate()
        {
            return _cli.Validate();
        }

        public IPhpProcess RunScript(string scriptPath, string scriptArguments, IEnumerable<KeyValuePair<string, string>> env = null)
        {
            return _cli.RunScript(scriptPath, scriptArguments, env);
        }

        internal void FireOutputDataReceived(EnvironmentOutputEventArgs args)
        {
            // With no subscribers the event is null and the output is dropped.
            OutputDataReceived?.Invoke(this, args);
        }

        public void Dispose()
        {
            // Only the launcher is disposed; the wrapped CLI environment is not touched here.
            if (_launcher != null)
            {
                _launcher.Dispose();
                _launcher = null;
            }
        }

        #region IWellKnownPhpEnvironment

        public bool IsWellKnown => _cli.IsWellKnown;

        public bool? Is64Bit => _cli.Is64Bit;

        public bool? IsDevelopment => _cli.IsDevelopment;

        #endregion
    }
}
