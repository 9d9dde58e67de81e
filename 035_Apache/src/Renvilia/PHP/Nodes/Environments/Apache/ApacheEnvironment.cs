using PHP.Project.Immutable;
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments.Apache
{
    /// <summary>
    /// Apache HTTPD web server as a source of PHP configuration.
    /// </summary>
    partial class ApacheEnvironment : IPhpEnvironment, IPhpConfiguration, IWellKnownPhpEnvironment, IDisposable
    {
        /// <summary>
        /// Associated project containing this environment.
        /// </summary>
        public IProjectFolder Project { get; }

        /// <summary>
        /// Creates new instance of the <see cref="ApacheEnvironment"/>.
        /// </summary>
        /// <param name="project">Associated project. Cannot be <c>null</c>.</param>
        /// <param name="httpdConfPath">Path to Apache httpd.conf. If relative we use <paramref name="project"/> to get absolute path. Cannot be <c>null</c>.</param>
        public ApacheEnvironment(IProjectFolder project, string httpdConfPath)
        {
            // The httpd.conf path is accepted but not stored, so only the project is kept.
            this.Project = project != null ? project : throw new ArgumentNullException(nameof(project));
        }

        /// <summary>
        /// Returns hash code based on the configuration properties.
        /// </summary>
        public override int GetHashCode()
        {
            // Hash depends only on Id, so equal Ids give equal hashes and Equals treats the
            // instances as one.
            return Id.GetHashCode();
        }

        /// <summary>
        /// Tests this instance and another one for equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Equality is exact type plus equal hash codes, so two instances of this type with the
            // same Id compare equal even when other state differs.
            return
                obj != null &&
                obj.GetType() == GetType() &&
                GetHashCode() == obj.GetHashCode();
        }

        #region IPhpEnvironment

        #region IPhpEnvironment Members

        /// <summary>
        /// Reported as a remote environment even though it belongs to a local project.
        /// </summary>
        public EnvironmentType Type => EnvironmentType.Remote;

        public string Name => "Apache";

        #endregion

        public event EventHandler<EnvironmentOutputEventArgs> OutputDataReceived;

        /// <summary>
        /// The environment is its own configuration, so configuration and environment share one
        /// lifetime and identity.
        /// </summary>
        public IPhpConfiguration Configuration => this;

        #endregion

        #region IPhpConfiguration

        /// <summary>
        /// Null means the setting is unknown rather than on or off.
        /// </summary>
        public bool? AllowShortTags => default;

        public IEnumerable<IEnvironmentIssue> Validate()
        {
            // Always empty, so validation never reports issues for this environment.
            yield break;
        }

        #endregion

        private void FireOutputDataReceived(EnvironmentOutputEventArgs data)
        {
            // Copying through ?. skips the call when no handler is attached, so firing with no
            // subscribers does nothing.
            OutputDataReceived?.Invoke(this, data);
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        public bool IsWellKnown => true;
    }
}
