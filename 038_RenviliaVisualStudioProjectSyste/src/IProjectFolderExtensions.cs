using System.IO;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Debugger;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.PHP.WebApplication;

namespace Renvilia.VisualStudio.ProjectSystem
{
    static class IProjectFolderExtensions
    {
        /// <summary>
        /// Returns the web root property of the specified configured project
        /// </summary>
        /// <param name="project">The configured project</param>
        /// <returns>The defined web root or an empty string if not defined</returns>
        internal static string GetWebRoot(this Renvilia.PHP.Nodes.Project.IProjectFolder project)
        {
            // The property may come back null or empty, and in that case it is returned unchanged.
            var webRoot = project.Settings.GetProperty<string>(ProjectProperties.WebRoot);

            // Normalizing only non-empty values keeps an undefined web root distinguishable from
            // the root path.
            if (!string.IsNullOrEmpty(webRoot))
            {
                // Replace the directory separator char with a common char.
                webRoot = webRoot.Replace(Path.DirectorySeparatorChar, '/');

                // Web root must to finish with a trailing slash
                webRoot = PathUtils.EnsureTrailingSlash(webRoot);
            }

            return webRoot;
        }

        /// <summary>
        /// A full project gets its own map provider, while a plain folder is mapped from its folder
        /// settings alone.
        /// </summary>
        internal static IDirectoryMapProvider/*!*/GetDirectoryMapProvider(this IProjectFolder/*!*/projectFolder,
            Renvilia.PHP.Nodes.Environments.IPathMappingProvider pathMappingProvider)
        {
            return projectFolder is IProject project
                ? DirectoryMapProvider.Create(project, pathMappingProvider)
                : DirectoryMapProvider.CreateFromProjectFolder(projectFolder, pathMappingProvider);
        }
    }
}
