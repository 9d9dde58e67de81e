using System;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.PHP.WebApplication;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio.Debugger;

namespace Renvilia.VisualStudio.ProjectSystem
{
	internal static class IProjectFolderExtensions
	{
		/// <summary>
		/// Gets the web-root setting from a project.
		/// </summary>
		/// <param name="project">The project.</param>
		/// <returns>The web-root setting for the specified project.</returns>
		internal static string GetWebRoot(this IProjectFolder project)
		{
			// Null or empty settings are returned unchanged.
			var projectWebRoot = project.Settings.GetProperty<string>(ProjectProperties.WebRoot);

			if (!string.IsNullOrEmpty(projectWebRoot))
			{
				// This gives a URL-style path, e.g. "public\www" becomes "public/www/" on Windows.
				projectWebRoot = projectWebRoot.Replace(System.IO.Path.DirectorySeparatorChar, '/');
				projectWebRoot = PathUtils.EnsureTrailingSlash(projectWebRoot);
			}

			return projectWebRoot;
		}

		/// <summary>
		/// Gets a <see cref="IDirectoryMapProvider"/> object that represents the directory re-mappings
		/// configured for the project.
		/// </summary>
		/// <param name="projectFolder">The project folder (node).</param>
		/// <param name="pathMappingProvider">The path mapping provider (the web server environment used).</param>
		/// <returns>The <see cref="IDirectoryMapProvider"/> object.</returns>
		internal static IDirectoryMapProvider GetDirectoryMapProvider(this IProjectFolder projectFolder, IPathMappingProvider pathMappingProvider)
		{
			// A folder that is not itself a project gets folder-based mappings.
			var project = projectFolder as IProject;

			if (project == null)
			{
				return DirectoryMapProvider.CreateFromProjectFolder(projectFolder, pathMappingProvider);
			}
			return DirectoryMapProvider.Create(project, pathMappingProvider);
		}
	}
}
