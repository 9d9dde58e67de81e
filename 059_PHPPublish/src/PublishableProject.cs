using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;

namespace PHP.Publish
{
    /// <summary>
    /// <see cref="IPhpPublishableProject"/> of a project of the code model; its publish settings
    /// are the project's settings, the last used profile is kept in the user file.
    /// </summary>
    internal sealed class PublishableProject : IPhpPublishableProject
    {
        static readonly PropertyKey<string> s_lastUsedProfileName = new PropertyKey<string>("PublishLastUsedProfile");

        readonly IProject _project;

        public PublishableProject(IProject project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
        }

        public string ProjectFolder => _project.ProjectDir;

        /// <summary>
        /// The hierarchy's project home, or the project directory without a hierarchy.
        /// </summary>
        public string ProjectHome => VsHier != null ? new VsHierarchyItem(VsHier).ProjectHome : _project.ProjectDir;

        public IVsHierarchy VsHier => _project.GetService<IVsHierarchy>();

        public string LastUsedProfileName
        {
            get => _project.Settings.GetProperty(s_lastUsedProfileName);
            set => _project.Settings.SetProperty(s_lastUsedProfileName, value, true);
        }

        public string ActiveProfileName { get; set; }

        /// <summary>
        /// The project setting; both enumerations number their values alike.
        /// </summary>
        public PublishEventEnum PublishEvent => (PublishEventEnum)(int)_project.Settings.GetProperty(ProjectProperties.PublishEvent);

        public string PublishBeforeDebug => _project.Settings.GetProperty(ProjectProperties.PublishBeforeDebugProfile);

        public string Caption => _project.ProjectName ?? Path.GetFileName(_project.ProjectDir);

        /// <summary>
        /// A project of the code model publishes its own files only.
        /// </summary>
        public Task<string[]> GetExplicitDirectoriesAsync() => Task.FromResult(Array.Empty<string>());
    }
}
