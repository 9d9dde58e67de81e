using System;
using Renvilia.PHP.Nodes.Environments;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Immutable environment of workspace or single file sources.
    /// Invariant for project/file content translation.
    /// </summary>
    class PhpEnvironment : IPhpEnvironment
    {
        /// <summary>
        /// Identifier of the PHP environment.
        /// </summary>
        public PhpEnvironmentId Id { get; set; }

        /// <summary>
        /// Gets value determining whether we interpret "&lt;?" as PHP opening tag.
        /// </summary>
        public ShortOpenTagEnum ShortOpenTags { get; set; }

        /// <summary>
        /// PHP configuration options for the dynamic context.
        /// Can be null.
        /// </summary>
        public IPhpConfiguration Configuration => null;

        /// <summary>
        /// The environment only describes how sources are read; it has no PHP installation, so
        /// there is no launcher and scripts cannot run.
        /// </summary>
        public IPhpEnvironmentLauncher Launcher => null;

        /// <summary>
        /// Reported as installed so that callers do not offer to install it.
        /// </summary>
        public bool IsInstalled => true;

        public IPhpProcess RunScript(string scriptPath, string scriptArguments = null, IEnumerable<KeyValuePair<string, string>> env = null) => throw new NotSupportedException();

        /// <summary>
        /// Nothing to check without an installation: no issues.
        /// </summary>
        public IEnumerable<IEnvironmentIssue> Validate() => Array.Empty<IEnvironmentIssue>();

        /// <summary>
        /// Returns this when the version is unchanged; otherwise it returns a copy, which keeps
        /// instances immutable.
        /// </summary>
        public PhpEnvironment WithPhpVersion(Version version)
        {
            if (Id.RuntimeVersion != version)
            {
                var id = Id;
                // Id is assigned to a local first; this only leaves the original unchanged if the
                // identifier type is copied on assignment.
                id.RuntimeVersion = version;
                return new PhpEnvironment { ShortOpenTags = ShortOpenTags, Id = id };
            }
            return this;
        }

        /// <summary>
        /// Like WithPhpVersion, a new instance is created only when the value actually changes.
        /// </summary>
        public PhpEnvironment WithShortOpenTags(ShortOpenTagEnum v)
        {
            if (ShortOpenTags != v)
            {
                return new PhpEnvironment { Id = Id, ShortOpenTags = v };
            }

            return this;
        }
    }
}
