using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Providers;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell;

using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	/// <summary>
	/// Command handler for PHP projects.
	/// </summary>
	[ExportCommandGroup("EB42C02A-B3A9-4EF2-A30A-7A3CEE60D620")]
	[AppliesTo("PHP")]
	[Order(500)] // To be executed. Order needs to be lower than 1000 (mentioned on https://docs.microsoft.com/en-us/visualstudio/extensibility/extending-project-system-with-commands).
	internal class PhpProjectCommandSetHandler : BaseAsyncCommandSetHandler
	{
		/// <summary>
		/// Passed on to the commands, which are created only when the handlers are first populated.
		/// </summary>
		private readonly IUnconfiguredProjectCommonServices uncofiguredProjectCommonServices;
		private readonly IProjectManagerService projectServices;
		private readonly IPhpEnvironmentResolverService phpEnvironmentResolverService;

		/// <summary>
		/// Create new instance of PhpProjectCommandSetHandler.
		/// </summary>
		/// <param name="serviceProvider">Service provider.</param>
		[ImportingConstructor]
		public PhpProjectCommandSetHandler(SVsServiceProvider serviceProvider, IUnconfiguredProjectCommonServices unconfiguredProjectServices, IProjectManagerService projectServices, IPhpEnvironmentResolverService phpEnvironmentResolverService) : base(serviceProvider)
		{
			this.uncofiguredProjectCommonServices = unconfiguredProjectServices;
			this.projectServices = projectServices;
			this.phpEnvironmentResolverService = phpEnvironmentResolverService;
		}

		/// <summary>
		/// Populate all handlers this class provides.
		/// </summary>
		protected override void PopulateCommandHanders()
		{
			// Only the console command is in this group; publish and properties are handled by
			// other groups.
			this.CommandHandlers = new List<IProjectCommand>
			{
				new OpenCommandPromptCommand(this.uncofiguredProjectCommonServices, projectServices, phpEnvironmentResolverService)
			};
		}
	}
}
