/*
 * Bundles a project's settings storage, name and directory into one value, built from a project or
 * from the three parts, with settings required.
 */
using System;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Providers
{
    public struct FolderInfo
    {
        public IProjectSettingsStorage Settings { get; set; }

        public string ProjectDir { get; set; }

        public string ProjectName { get; set; }

        /// <summary>
        /// Reads the project's members and passes them to the three-part overload.
        /// </summary>
        public static FolderInfo Create(IProject project)
        {
            return Create(project.Settings, project.ProjectName, project.ProjectDir);
        }

        /// <summary>
        /// Only settings is checked, and null throws ArgumentNullException; a null name or path is
        /// stored as given.
        /// </summary>
        public static FolderInfo Create(IProjectSettingsStorage settings, string name, string path)
        {
            return new FolderInfo
            {
                Settings = settings ?? throw new ArgumentNullException(nameof(settings)),
                ProjectDir = path,
                ProjectName = name
            };
        }
    }
}
