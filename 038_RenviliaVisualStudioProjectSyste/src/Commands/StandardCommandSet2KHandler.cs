/*
 * Registers the PHP publish command in the command group named by the export attribute, for
 * projects with the PHP capability, at order 100. The two injected services are kept only to
 * construct the publish command when the base class first asks for its handlers.
 */
using Renvilia.PHP.Nodes.Providers;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell;

using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	/// <summary>
	/// Uses the same group GUID as the PHPWebApp handler, but this one applies to PHP projects and
	/// runs at order 100.
	/// </summary>
	[ExportCommandGroup("{1496A755-94DE-11D0-8C3F-00C04FC2AAE2}")]
	[AppliesTo("PHP")]
	[Order(100)] // Check defined constant in Order https://docs.microsoft.com/en-us/visualstudio/extensibility/extending-project-system-with-commands#command-execution-order.
	internal class StandardCommandSet2KHandler : BaseAsyncCommandSetHandler
	{
		private readonly IProjectManagerService _projectServices;
		private readonly IUnconfiguredProjectCommonServices _uncofiguredProjectCommonServices;

		/// <summary>
		/// Create new instance of StandardCommandSet2KHandler.
		/// </summary>
		/// <param name="serviceProvider">Service provider.</param>
		[ImportingConstructor]
		public StandardCommandSet2KHandler(SVsServiceProvider serviceProvider, IUnconfiguredProjectCommonServices unconfiguredProjectCommonServices, IProjectManagerService projectServices) : base(serviceProvider)
		{
			_uncofiguredProjectCommonServices = unconfiguredProjectCommonServices;
			_projectServices = projectServices;
		}

		/// <summary>
		/// Populate all command handlers supporting VSStd2K Command Set.
		/// </summary>
		protected override void PopulateCommandHanders()
		{
			// Runs lazily on the first lookup. The list holds a single handler, so this group
			// answers only command 2006.
			this.CommandHandlers = new List<IProjectCommand>
			{
				new PhpPublishCommand(_uncofiguredProjectCommonServices, _projectServices)
			};
		}
	}
}
