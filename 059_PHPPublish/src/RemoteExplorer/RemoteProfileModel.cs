using System;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Shell.Interop;

namespace PHP.Publish.RemoteExplorer
{
    /// <summary>
    /// Represents a project profile used by remote model to show files and publish manager user interface.
    /// </summary>
    internal class RemoteProfileModel : ObjectWithProperties, IComparable<RemoteProfileModel>, IEquatable<RemoteProfileModel>
    {
        /// <summary>
        /// Project owning the profile manager.
        /// </summary>
        public IProject Project { get; }

        /// <summary>
        /// Associated hierarchy.
        /// </summary>
        public IVsHierarchy VsHier => this.Project.GetService<IVsHierarchy>();

        /// <summary>
        /// Publishing profile service.
        /// </summary>
        public IPhpPublishableProject PublishableProject => PhpPublishPackage.Instance.PublishService.GetOrCreatePublishableProject(this.Project);

        /// <summary>
        /// Initializes the profile.
        /// </summary>
        /// <param name="project">Associated project manager.</param>
        /// <param name="profile">Profile name. Can be <c>null</c> in case <paramref name="isManageCommand"/> is true.</param>
        /// <param name="isManageCommand">Whether the profile should be handled as a command for opening the Publising dialog with no files view.</param>
        public RemoteProfileModel(IProject project,  string profile, bool isManageCommand = false)
        {
            // ProfileName may be null, for instance for the manage command entry.
            if (project == null) throw new ArgumentNullException(nameof(project));

            this.Project = project;
            this.ProfileName = profile;
            this.IsManageCommand = isManageCommand;
        }

        /// <summary>
        /// Determines whether <paramref name="projectObj"/> is an equivalent to <see cref="PublishableProject"/>.
        /// </summary>
        /// <param name="projectObj">One of these values: <see cref="Project"/>, <see cref="IProject"/> (used from Documents Explorer), <see cref="IPhpPublishableProject"/> or <see cref="VsHier"/> (from extension methods).</param>
        /// <returns></returns>
        public bool IsProject(object projectObj)
        {
            // Matches by reference to the project, by its hierarchy, by the hierarchy of a
            // publishable project, or by project directory ignoring case.
            IProject p0;
            if ((p0 = projectObj as IProject) != null)
                return p0 == this.Project;

            IVsHierarchy vsh;
            if ((vsh = projectObj as IVsHierarchy) != null)
                return this.Project.GetService<IVsHierarchy>() == vsh;

            IPhpPublishableProject p1;
            if ((p1 = projectObj as IPhpPublishableProject) != null)
                return this.Project.GetService<IVsHierarchy>() == p1.VsHier;

            string projectDir;
            if ((projectDir = projectObj as string) != null)
                return string.Equals(projectDir, this.Project.ProjectDir, StringComparison.InvariantCultureIgnoreCase);

            // Null matches nothing; any other unsupported type throws.
            if (projectObj == null)
                return false;

            throw new ArgumentException();
        }

        #region IComparable<RemotePublishProfile>, IEquatable<RemotePublishProfile>

        /// <summary>
        /// Sorts by project name, then places the manage command after every profile of that
        /// project, then sorts by profile name, all ignoring case.
        /// </summary>
        public int CompareTo(RemoteProfileModel other)
        {
            if (other == null) return 1;
            if (this == other) return 0;

            // first sort by project name
            int r = StringComparer.InvariantCultureIgnoreCase.Compare(this.ProjectName, other.ProjectName);

            // finally sort by profile name
            if (r == 0)
            {
                if (this.IsManageCommand)
                {
                    // Two manage commands of the same project compare equal.
                    r = other.IsManageCommand ? 0 : 1; // manage commands goes last
                }
                else
                {
                    if (other.IsManageCommand) return -1;   // manage command goes allways thelast
                    r = StringComparer.InvariantCultureIgnoreCase.Compare(this.ProfileName, other.ProfileName);
                }
            }

            return r;
        }

        public bool Equals(RemoteProfileModel other)
        {
            // The other argument must not be null. When either side is a manage command, profile
            // names are ignored and the models are equal only if both are manage commands.
            return this.Project == other.Project
                && (this.IsManageCommand || other.IsManageCommand
                    ? this.IsManageCommand == other.IsManageCommand
                    : string.Equals(this.ProfileName, other.ProfileName, StringComparison.InvariantCultureIgnoreCase));
        }
        #endregion

        /// <summary>
        /// Name of the project.
        /// </summary>
        public string ProjectName => this.Project.ProjectName;

        /// <summary>
        /// Gets name of selected profile.
        /// </summary>
        public string ProfileName { get; }

        /// <summary>
        /// Gets value determining whether this profile is a Publish... command demonstrating that Publish Manager window should be opened.
        /// </summary>
        public bool IsManageCommand { get; }
    }
}
