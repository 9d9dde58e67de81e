using Renvilia.PHP.Nodes.Providers;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell;

using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	/// <summary>
	/// Same command set GUID as StandardCommandSet2KHandler, but applied only to PHP web app
	/// projects.
	/// </summary>
	[ExportCommandGroup("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}")]
	[AppliesTo("PHPWebApp")]
	[Order(500)] // To be executed. Order needs to be lower than 1000 (mentioned on https://docs.microsoft.com/en-us/visualstudio/extensibility/extending-project-system-with-commands).
	internal class PhpWebProjectCommandSetHandler : BaseAsyncCommandSetHandler
	{
		private readonly IUnconfiguredProjectCommonServices _uncofiguredProjectCommonServices;
		private readonly IProjectManagerService _projectServices;

		/// <summary>
		/// Create new instance of PhpWebProjectCommandSetHandler.
		/// </summary>
		/// <param name="serviceProvider">Service provider.</param>
		[ImportingConstructor]
		public PhpWebProjectCommandSetHandler(SVsServiceProvider serviceProvider, IUnconfiguredProjectCommonServices unconfiguredProjectServices, IProjectManagerService projectServices) : base(serviceProvider)
		{
			this._uncofiguredProjectCommonServices = unconfiguredProjectServices;
			this._projectServices = projectServices;
		}

		/// <summary>
		/// Populate all handlers this class provides.
		/// </summary>
		protected override void PopulateCommandHanders()
		{
			// Only the set-as-start-page command is in this group.
			this.CommandHandlers = new List<IProjectCommand>
			{
				new SetAsStartupPageCommand(this._uncofiguredProjectCommonServices, _projectServices)
			};
		}
	}
}
