using System.IO;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;

namespace Renvilia.VisualStudio.ProjectSystem
{
    static class UnconfiguredProjectExtensions
    {
        /// <summary>
        /// Returns the containin folder of the project
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static string GetProjectFolder(this UnconfiguredProject project)
        {
            // Example: "C:\src\App\App.phpproj" gives "C:\src\App".
            return Path.GetDirectoryName(project.FullPath);
        }

        /// <summary>
        /// Returns name of the project
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static string GetProjectName(this UnconfiguredProject project)
        {
            // Example: "C:\src\App\App.phpproj" gives "App".
            return Path.GetFileNameWithoutExtension(project.FullPath);
        }

        // Checks whether the project is a web project
        public static bool IsWebProject(this UnconfiguredProject project)
        {
            // Uses the same "PHPWebApp" capability as the hierarchy check and the provider
            // AppliesTo filters.
            return project.Capabilities.Contains("PHPWebApp");
        }
    }
}
