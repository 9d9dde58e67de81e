using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Frameworks
{
    /// <summary>
    /// Support of a PHP framework: its description, what it needs, and how it hooks into a project.
    /// </summary>
    public interface IPhpFramework
    {
        string Name { get; }

        string Vendor { get; }

        string Url { get; }

        string Description { get; }

        /// <summary>
        /// Icon shown with the framework, or <c>null</c>.
        /// </summary>
        object IconImage { get; }

        /// <summary>
        /// Extensions of the files the framework adds (e.g. <c>.twig</c>).
        /// </summary>
        string[] PhpFileExtensions { get; }

        IPhpFrameworkRequirement[] Requirements { get; }

        /// <summary>
        /// The project properties the framework reads.
        /// </summary>
        IEnumerable<IPropertyKey> UsedProjectProperties { get; }

        /// <summary>
        /// The framework can create a new project (<see cref="CreateNewProjectAsync"/>).
        /// </summary>
        bool CanCreateNewProject { get; }

        /// <summary>
        /// Called when the framework is enabled for a project.
        /// </summary>
        void HookProject(IPhpFrameworkProjectSession session);

        Task CreateNewProjectAsync(INewPhpProjectHost host, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Something a framework needs from the PHP environment.
    /// </summary>
    public interface IPhpFrameworkRequirement
    {
        /// <summary>
        /// Checks the environment; <paramref name="message"/> tells what is missing.
        /// </summary>
        bool Validate(Version phpVersion, string phpExecutable, out string message);
    }

    /// <summary>
    /// Requirement of PHP extensions.
    /// </summary>
    public interface IPhpExtensionRequirement
    {
        /// <summary>
        /// Names of the required extensions.
        /// </summary>
        IReadOnlyCollection<string> Extensions { get; }
    }

    /// <summary>
    /// Finds the frameworks a project uses.
    /// </summary>
    public interface IPhpFrameworkResolver
    {
        IProjectFrameworks ResolveFrameworks(IProject project);
    }

    /// <summary>
    /// Provides frameworks that can create new projects.
    /// </summary>
    public interface IPhpFrameworkProvider
    {
        IEnumerable<IPhpFramework> GetFrameworks();
    }

    /// <summary>
    /// The frameworks found in a project; they change as the project changes.
    /// </summary>
    public interface IProjectFrameworks
    {
        IEnumerable<IPhpFramework> Frameworks { get; }

        event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;
    }

    /// <summary>
    /// The new project a framework creates.
    /// </summary>
    public interface INewPhpProjectHost
    {
        string ProjectName { get; }

        /// <summary>
        /// Directory of the new project.
        /// </summary>
        string ProjectDir { get; }

        IProjectSettingsStorage Settings { get; }

        /// <summary>
        /// Starts Composer in the project directory.
        /// </summary>
        INewProjectComposerSession CreateComposerSession();

        /// <summary>
        /// Shows the progress of the project creation.
        /// </summary>
        void UpdateStatus(string status);
    }

    /// <summary>
    /// Composer run for a new project.
    /// </summary>
    public interface INewProjectComposerSession : IDisposable
    {
        /// <summary>
        /// <c>composer create-project vendor/name</c>.
        /// </summary>
        Task<bool> CreateProjectAsync(string vendor, string name, CancellationToken cancellationToken);

        /// <summary>
        /// <c>composer require [--dev] vendor/name</c>.
        /// </summary>
        Task<bool> InstallPackageAsync(string vendor, string name, bool development, CancellationToken cancellationToken);
    }
}
