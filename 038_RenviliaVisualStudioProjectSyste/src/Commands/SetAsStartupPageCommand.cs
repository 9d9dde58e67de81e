/*
 * Handles command 1100 for PHP web projects by making the selected file the project's start page.
 * Execution turns the file path into a project-relative URL with forward slashes and removes the
 * web root folder from its start. It then stores the URL as the specific page and sets the start
 * action to SpecificPage. Status queries enable the command for a single node, and report
 * NotSupported when a web root is set and the node lies outside it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.PHP.WebApplication;
using Renvilia.VisualStudio.Shell;

using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	internal class SetAsStartupPageCommand : ProjectCommand
	{
		/// <summary>
		/// Uncofigured project manager service.
		/// </summary>
		private IUnconfiguredProjectCommonServices UncofiguredProjectManagerService;

		/// <summary>
		/// Project manager service.
		/// </summary>
		IProjectManagerService ProjectManagerService;

		public SetAsStartupPageCommand(IUnconfiguredProjectCommonServices unconfiguredProjectService, IProjectManagerService projectService)
			: base(1100)
		{
			this.UncofiguredProjectManagerService = unconfiguredProjectService;
			this.ProjectManagerService = projectService;
		}

		public async override Task<bool> ExecuteCommandAsync(System.Collections.Immutable.IImmutableSet<Microsoft.VisualStudio.ProjectSystem.IProjectTree> nodes, long commandId, bool focused, long commandExecuteOptions, nint variantArgIn, nint variantArgOut)
		{
			// Only a single selected node is acted on; any other count returns false, meaning the
			// command was not handled.
			if (nodes.Count == 1)
			{
				// Get projRelativeurl from file
				var projectTree = nodes.First();
				var proj = UncofiguredProjectManagerService.Project;
				var phpProject = ProjectManagerService.GetPhpProject(proj);
				string url = GetProjRelativeUrl(proj.GetProjectFolder(), projectTree.FilePath);

				// Trim start of the file if it is extra folder from the start of the url.
				var webRoot = phpProject.GetWebRoot();
				if (!String.IsNullOrEmpty(webRoot))
				{
					// The match ignores case. With webRoot "www" and url "www/index.php", removing
					// three characters leaves "/index.php" as the stored page.
					if (url.StartsWith(webRoot, StringComparison.OrdinalIgnoreCase))
					{
						url = url.Remove(0, webRoot.Length);
					}
					else
					{
						// A URL that does not start with the web root throws instead of being
						// stored.
						throw new InvalidOperationException(Resources.StartWebHasToBeInWebRoot);
					}
				}

				// Update current project startup settings.
				phpProject.Settings.SetProperty(ProjectProperties.SpecificPage, url);
				// Both properties are written: the page value first, then the start action that
				// selects it.
				phpProject.Settings.SetProperty(ProjectProperties.StartAction, ProjectProperties.StartActionEnum.SpecificPage);
				return true;
			}

			return false;
		}

		public override Task<CommandStatusResult> GetCommandStatusAsync(System.Collections.Immutable.IImmutableSet<Microsoft.VisualStudio.ProjectSystem.IProjectTree> nodes, long commandId, bool focused, string commandText, CommandStatus progressiveStatus)
		{
			bool visible = false;
			if (nodes.Count == 1)
			{
				visible = true;

				// Update visible state only if file is in web root.
				var phpProj = ProjectManagerService.GetPhpProject(UncofiguredProjectManagerService.Project);
				var projectTree = nodes.First();
				string webRoot = phpProj.GetWebRoot();

				// Do not show command unless we have inside web folder.
				if (!String.IsNullOrEmpty(webRoot))
				{
					// The web root is relative, so it is joined with the project directory before
					// being tested against the node's absolute file path.
					webRoot = Path.Combine(phpProj.ProjectDir, webRoot);
					string fullFilePath = projectTree.FilePath;
					// A node with no file path is hidden, as is one outside the web root. When no
					// web root is set, any single node stays enabled.
					if (string.IsNullOrEmpty(fullFilePath) ||
						!Microsoft.VisualStudioTools.CommonUtils.IsSubpathOf(webRoot, fullFilePath))
					{
						visible = false;
					}
				}
			}

			// Handled adds Supported to whichever of the two statuses is chosen here.
			return GetCommandStatusResult.Handled(commandText, visible ? CommandStatus.Enabled : CommandStatus.NotSupported);
		}

		/// <summary>
		/// Returns null when the relative path is null or empty. Otherwise the platform separator
		/// is replaced by '/', so "www\index.php" becomes "www/index.php" on Windows.
		/// </summary>
		public string GetProjRelativeUrl(string projectDir, string fullPath)
		{
			string url = null;
			string projRelativePath = GetProjRelativePath(projectDir, fullPath);
			if (!string.IsNullOrEmpty(projRelativePath))
			{
				url = projRelativePath.Replace(Path.DirectorySeparatorChar, '/');
			}
			return url;
		}

		public string GetProjRelativePath(string projectDir, string fullPath)
		{
			string result = null;
			// The trailing backslash is added before the empty checks; if either path is null or
			// empty, the result stays null.
			projectDir = PathUtils.EnsureTrailingBackSlash(projectDir);
			if (!String.IsNullOrEmpty(projectDir) && !String.IsNullOrEmpty(fullPath))
			{
				result = PathUtils.MakeRelativePath(fullPath, projectDir);
			}
			return result;
		}
	}
}
