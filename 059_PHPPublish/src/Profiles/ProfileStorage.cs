using System;
using System.IO;
using MsBuildProject = Microsoft.Build.Evaluation.Project;
using ProjectCollection = Microsoft.Build.Evaluation.ProjectCollection;

namespace PHP.Publish
{
    /// <summary>
    /// Storage of one publish profile: an MSBuild file "{name}.pubxml" and, for the user's own
    /// settings, "{name}.pubxml.user" beside it.
    /// </summary>
    public class ProfileStorage
    {
        private readonly ProjectCollection _collection = new ProjectCollection();
        private MsBuildProject _profileProject;
        private MsBuildProject _userProject;

        /// <summary>
        /// Full path of the "{name}.pubxml" file.
        /// </summary>
        public string ProfilePath { get; }

        /// <summary>
        /// Profile name, the file name without extension.
        /// </summary>
        public string ProfileName => Path.GetFileNameWithoutExtension(ProfilePath);

        public ProfileStorage(string profilePath)
        {
            this.ProfilePath = profilePath ?? throw new ArgumentNullException(nameof(profilePath));
        }

        /// <summary>
        /// Gets the "{name}.pubxml" project; when the file is not on disk yet, it is created in memory
        /// (written by <see cref="Save"/>) if <paramref name="create"/>, else null is returned.
        /// </summary>
        public MsBuildProject GetProfileProject(bool create) => GetProject(ProfilePath, ref _profileProject, create);

        private MsBuildProject GetProject(string path, ref MsBuildProject project, bool create)
        {
            if (project == null)
            {
                if (File.Exists(path))
                {
                    project = new MsBuildProject(path, null, null, _collection);
                }
                else if (create)
                {
                    project = new MsBuildProject(_collection) { FullPath = path };
                }
            }

            return project;
        }

        private MsBuildProject GetProject(bool userFile)
            => userFile ? GetProject(ProfilePath + ".user", ref _userProject, true) : GetProfileProject(true);

        public string GetPropertyValue(string name, bool userFile)
        {
            var value = GetProject(userFile).GetPropertyValue(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Sets the property, or removes it when <paramref name="value"/> is null.
        /// </summary>
        public void SetProperty(string name, string value, bool userFile)
        {
            var project = GetProject(userFile);
            if (value == null)
            {
                var property = project.GetProperty(name);
                if (property != null && !property.IsImported)
                {
                    project.RemoveProperty(property);
                }
            }
            else
            {
                project.SetProperty(name, value);
            }
        }

        /// <summary>
        /// Writes the files that were loaded or changed.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath));
            _profileProject?.Save();
            _userProject?.Save();
        }
    }
}
