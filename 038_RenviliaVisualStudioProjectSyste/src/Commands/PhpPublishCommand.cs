/*
 * Handles command 2006 for PHP projects by opening the publish remote explorer for the project.
 * The publish service and the publishable project are fetched on first use and cached in fields.
 * The project is looked up through the project manager for the current unconfigured project.
 * Status queries enable the command only when a single root or folder node is selected.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.ProjectSystem;
using Renvilia.VisualStudio.Shell;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell.Interop;

using PHP.Publish;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	internal class PhpPublishCommand : ProjectCommand
	{
		private IUnconfiguredProjectCommonServices UncofiguredProjectManagerService { get; }
		private IProjectManagerService ProjectManagerService { get; }

		public IPublishService _publishService;
		IPhpPublishableProject _publishableProject;

		/// <summary>
		/// Looks the service up once and then returns the cached field; a null lookup result is
		/// tried again on the next call.
		/// </summary>
		public async Task<IPublishService> GetPublishableServiceAsync()
		{
			if (this._publishService == null)
			{
				this._publishService = await Services.GetServiceAsync<IPublishService>();
			}

			return this._publishService;
		}

		/// <summary>
		/// Depends on the publish service. The publishable project for the current PHP project is
		/// fetched or created once, then reused.
		/// </summary>
		public async Task<IPhpPublishableProject> GetPublishableProjectAsync()
		{
			if (this._publishableProject == null)
			{
				this._publishableProject = (await GetPublishableServiceAsync()).GetOrCreatePublishableProject(GetProject());
			}

			return this._publishableProject;
		}

		public PhpPublishCommand(IUnconfiguredProjectCommonServices unconfiguredProjectService, IProjectManagerService projectService)
			: base(2006)
		{
			this.UncofiguredProjectManagerService = unconfiguredProjectService;
			this.ProjectManagerService = projectService;
		}

		public async override Task<bool> ExecuteCommandAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, long commandExecuteOptions, nint variantArgIn, nint variantArgOut)
		{
			var publishableService = await GetPublishableServiceAsync();
			var publishableProject = await GetPublishableProjectAsync();

			// Opens the explorer with the project's last used profile name, and the command always
			// reports itself as handled.
			publishableService.ShowRemoteExplorer(publishableProject, publishableProject.LastUsedProfileName, true);

			return true;
		}

		public override Task<CommandStatusResult> GetCommandStatusAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, string commandText, CommandStatus progressiveStatus)
		{
			// Any other selection, such as several nodes or a single file, stays Invisible;
			// Handled adds Supported in both cases.
			var status = CommandStatus.Invisible;

			// Single node has to be selected, so we can know, thge project path.
			if (nodes.Count == 1)
			{
				var projectTree = nodes.First();
				// Project root and folders can have this command menu item.
				if (projectTree.IsRoot() || projectTree.IsFolder())
				{
					status = CommandStatus.Enabled;
				}
			}

			return GetCommandStatusResult.Handled(commandText, status);
		}

		private IProject GetProject() => ProjectManagerService.GetPhpProject(UncofiguredProjectManagerService.Project);
	}
}
