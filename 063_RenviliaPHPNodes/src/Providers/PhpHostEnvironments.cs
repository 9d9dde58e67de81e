using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments;

namespace Renvilia.PHP.Nodes.Providers
{
    /// <summary>
    /// Describes the kind of development stack.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{" + nameof(HostId) + ",nq} ...")]
    public class PhpHostEnvironments
    {
        /// <summary>
        /// Unique identification of the host.
        /// </summary>
        public virtual string HostId { get; }

        /// <summary>
        /// The host's display name. If <c>null</c>, <see cref="HostId"/> will be used instead.
        /// </summary>
        public virtual string HostDisplayName { get; }

        /// <summary>
        /// Gets optional image source for this environment.
        /// </summary>
        public virtual object HostImageSource => null;

        /// <summary>
        /// Gets the collection of environments (php.exe) available for given host.
        /// </summary>
        public virtual Task<IEnumerable<IPhpEnvironment>> GetEnvironmentsAsync()
            => _lazyenvironments();

        /// <summary>
        /// Initializes instance of <see cref="PhpHostEnvironments"/>.
        /// </summary>
        /// <param name="hostId">Host identifier.</param>
        /// <param name="envgetter">Task returning enumeration of environments.</param>
        /// <param name="hostDisplayName">Display name of the host, can be <c>null</c> reference, <see cref="HostId"/> will be used then.</param>
        public PhpHostEnvironments(string hostId, Func<Task<IEnumerable<IPhpEnvironment>>> envgetter, string hostDisplayName = null)
        {
            // The host id is required because it is the fallback display name and what the
            // debugger display shows.
            HostId = hostId ?? throw new ArgumentNullException(nameof(hostId));
            HostDisplayName = hostDisplayName;
            // The delegate runs again on every GetEnvironmentsAsync call. Nothing here caches its
            // result.
            _lazyenvironments = envgetter ?? throw new ArgumentNullException(nameof(envgetter));
        }

        readonly Func<Task<IEnumerable<IPhpEnvironment>>> _lazyenvironments;

    }

    /// <summary>
    /// Project is never null, because the constructor rejects it.
    /// </summary>
    public class ProjectEvent : EventArgs
    {
        public Project.IProject Project { get; }

        public ProjectEvent(Project.IProject project)
        {
            Project = project ?? throw new ArgumentNullException(nameof(project));
        }
    }

    /// <summary>
    /// Unlike ProjectEvent, the project is not checked and can be replaced after construction, so
    /// it may be null.
    /// </summary>
    public class RefrencesChangedEventArgs : EventArgs
    {
        public Project.IProject Project { get; set; }
        public RefrencesChangedEventArgs(Project.IProject project)
        {
            Project = project;
        }
    }
}
