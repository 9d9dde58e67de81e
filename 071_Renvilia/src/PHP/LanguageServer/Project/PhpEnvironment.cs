/*
 * Stands in as a PHP environment that reports itself installed but offers no configuration, no
 * launcher and no script execution; RunScript throws NotSupportedException. The Id is set by
 * callers.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Composer;

namespace Renvilia.PHP.LanguageServer.Project
{
    internal class PhpEnvironment : IPhpEnvironment
    {
        #region IPhpEnvironment Members

        public Nodes.Providers.PhpEnvironmentId Id { get; set; }

        public bool IsInstalled
        {
            get { return true; }
        }

        public IPhpConfiguration Configuration => null;

        public IPhpEnvironmentLauncher Launcher => null;

        public event EventHandler<EnvironmentOutputEventArgs> OutputDataReceived;

        public IPhpProcess RunScript(string scriptPath, string scriptArguments, IEnumerable<KeyValuePair<string, string>> env = null) => throw new NotSupportedException();

        /// <summary>
        /// Virtual so a derived environment can report issues; the base reports none.
        /// </summary>
        public virtual IEnumerable<IEnvironmentIssue> Validate() => Array.Empty<IEnvironmentIssue>();

        #endregion
    }
}
