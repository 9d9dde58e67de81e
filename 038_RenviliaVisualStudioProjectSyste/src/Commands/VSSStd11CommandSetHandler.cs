using Renvilia.PHP.Nodes.Providers;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell;

using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	/// <summary>
	/// The VSStd11 command set; order 100 runs before groups with higher order numbers.
	/// </summary>
	[ExportCommandGroup("{D63DB1F0-404E-4B21-9648-CA8D99245EC3}")]
	[AppliesTo("PHP")]
	[Order(100)] // Check defined constant in Order https://docs.microsoft.com/en-us/visualstudio/extensibility/extending-project-system-with-commands#command-execution-order.
	internal class VSSStd11CommandSetHandler : BaseAsyncCommandSetHandler
	{
		private readonly IUnconfiguredProjectServices _unconfiguredProjectServices;

		/// <summary>
		/// Create new instance of VSSStd11CommandSetHandler.
		/// </summary>
		/// <param name="serviceProvider">Service provider.</param>
		/// <param name="unconfiguredProjectServices">Unconfigured Project services.</param>
		[ImportingConstructor]
		public VSSStd11CommandSetHandler(SVsServiceProvider serviceProvider, IUnconfiguredProjectServices unconfiguredProjectServices) : base(serviceProvider)
		{
			// Only the properties command needs these services.
			_unconfiguredProjectServices = unconfiguredProjectServices;
		}

		/// <summary>
		/// Populate all command handlers supporting VSSStd11 Command Set.
		/// </summary>
		protected override void PopulateCommandHanders()
		{
			// The properties command reports Unhandled for status, so this group only takes part
			// when the command is executed.
			this.CommandHandlers = new List<IProjectCommand>
			{
				new StartupProjectPropertiesCommand(this._unconfiguredProjectServices)
			};
		}
	}
}
