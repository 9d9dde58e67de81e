using System.Collections.Generic;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Providers
{
    /// <summary>
    /// The open PHP projects.
    /// </summary>
    public interface IProjectManagerService
    {
        IEnumerable<IProject> Projects { get; }

        /// <summary>
        /// Gets the project of an object of the host (a document, a view, a hierarchy item), or <c>null</c>.
        /// </summary>
        IProject TryGetProjectFromObject(object obj);

        /// <summary>
        /// Gets the file of a project with the given full path, or <c>null</c>.
        /// </summary>
        IFileInfo TryGetFileInfo(string filename);

        /// <summary>
        /// Gets whether <paramref name="project"/> is a PHP project (and not, for example, a folder of another project type).
        /// </summary>
        bool IsPhpProject(IProject project);

        /// <summary>
        /// Raised when a project of the solution is opened.
        /// </summary>
        event System.EventHandler<ProjectEvent> ProjectOpened;

        /// <summary>
        /// Raised when a project of the solution is closed.
        /// </summary>
        event System.EventHandler<ProjectEvent> ProjectClosed;
    }

    /// <summary>
    /// The references of a project from one source (Composer packages, the PHP manual, ...).
    /// </summary>
    public interface IProjectReferences
    {
        IEnumerable<IReference> References { get; }

        /// <summary>
        /// Raised when <see cref="References"/> changes.
        /// </summary>
        event System.EventHandler<RefrencesChangedEventArgs> ReferencesChanged;
    }

    /// <summary>
    /// Provides references for projects.
    /// </summary>
    public interface IReferencesProvider
    {
        /// <summary>
        /// Gets the references this provider gives to <paramref name="project"/>, or <c>null</c>.
        /// </summary>
        IProjectReferences GetReferences(IProject project);
    }

    /// <summary>
    /// Finds the PHP environment of a project from its settings.
    /// </summary>
    public interface IPhpEnvironmentResolverService
    {
        /// <summary>
        /// Gets the environment the project settings select.
        /// </summary>
        PhpEnvironmentId ResolveId(IProjectFolder project);

        /// <summary>
        /// Stores the selected environment in the project settings.
        /// </summary>
        void StoreId(IProjectSettingsStorage settings, PhpEnvironmentId id);

        /// <summary>
        /// Gets the environment of the given id for the project, or <c>null</c> if it is not available.
        /// </summary>
        Task<IPhpEnvironment> ResolveEnvironmentAsync(IProjectFolder project, PhpEnvironmentId id);

        /// <summary>
        /// Gets the environment the project settings select, or <c>null</c>.
        /// </summary>
        Task<IPhpEnvironment> ResolveEnvironmentAsync(IProjectFolder project);

        /// <summary>
        /// Gets the PHP executable for the project, or <c>null</c>.
        /// </summary>
        PhpExecutable ResolveExecutable(IProjectFolder folder);
    }
}
