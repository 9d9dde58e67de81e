using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments.Apache
{
    /// <summary>
    /// What the environment knows of its PHP: it runs inside Apache, so no PHP executable, php.ini
    /// or version is known here.
    /// </summary>
    partial class ApacheEnvironment
    {
        public PhpEnvironmentId Id => new PhpEnvironmentId(Type, ProjectProperties.KnownHost.Apache, PhpEnvironmentId.DefaultRuntimeName, null, null);

        /// <summary>
        /// Scripts run through the web server only.
        /// </summary>
        public IPhpProcess RunScript(string scriptPath, string scriptArguments = null, IEnumerable<KeyValuePair<string, string>> env = null)
            => throw new NotSupportedException();

        /// <summary>
        /// The loaded extensions are not known: empty.
        /// </summary>
        public IList<string> Extensions => Array.Empty<string>();

        /// <summary>
        /// Apache is started and stopped on its own: no launcher.
        /// </summary>
        public IPhpEnvironmentLauncher Launcher => null;

        /// <summary>
        /// The server runs on its own; there is nothing to install.
        /// </summary>
        public bool IsInstalled => true;

        public string PhpIniFile => null;

        public string PhpErrorLogFile => null;

        public bool? Is64Bit => null;

        public bool? IsDevelopment => null;
    }
}
