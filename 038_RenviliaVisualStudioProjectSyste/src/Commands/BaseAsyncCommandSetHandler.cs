using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	/// <summary>
	/// Provides a command handler which can be added to a command group of <see cref="IAsyncCommandGroupHandler"/>.
	/// </summary>
	internal abstract class BaseAsyncCommandSetHandler : IAsyncCommandGroupHandler
	{
		/// <summary>
		/// Project Service Provider.
		/// </summary>
		protected SVsServiceProvider ServiceProvider { get; }

		/// <summary>
		/// Command handlers where this Command Group Set is responsible for.
		/// </summary>
		protected List<IProjectCommand> CommandHandlers { get; set; }

		/// <summary>
		/// Populate command handlers responsible for commands from this command set.
		/// </summary>
		protected abstract void PopulateCommandHanders();

		/// <summary>
		/// Create new instance of the command set handler.
		/// </summary>
		/// <param name="serviceProvider">Service provider.</param>
		public BaseAsyncCommandSetHandler(SVsServiceProvider serviceProvider)
		{
			this.ServiceProvider = serviceProvider;
		}

		/// <summary>
		/// GetCommandStatusAsync checks if target command can be executed in command set.
		/// Method search for available command handlers supporting command id.
		/// Method inherits from <see cref="IAsyncCommandGroupHandler"/>.
		/// </summary>
		/// <param name="nodes">Nodes where with the command will be executed.</param>
		/// <param name="commandId">ID of command to execute.</param>
		/// <param name="focused">Command focus state.</param>
		/// <param name="commandText">Visible command text.</param>
		/// <param name="progressiveStatus">Command status.</param>
		/// <returns></returns>
		public Task<CommandStatusResult> GetCommandStatusAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, string commandText, CommandStatus progressiveStatus)
		{
			// The lookup also builds the handler list on first use, so a derived class never has
			// to populate it in its constructor.
			var handler = this.GetCommandHandler(commandId);
			if (handler != null)
			{
				// The first matching handler decides the status; later handlers with the same ID
				// are never asked.
				return handler.GetCommandStatusAsync(nodes, commandId, focused, commandText, progressiveStatus);
			}

			// Unhandled lets the project system go on to command groups of higher order.
			return GetCommandStatusResult.Unhandled;
		}

		/// <summary>
		/// TryHandleCommandAsync executes command.
		/// Method search for available command handlers supporting command id.
		/// Method inherits from <see cref="IAsyncCommandGroupHandler"/>.
		/// </summary>
		/// <param name="nodes">Nodes where with the command will be executed.</param>
		/// <param name="commandId">ID of command to execute.</param>
		/// <param name="focused">Command focus state.</param>
		/// <param name="commandExecuteOptions">Command execution options.</param>
		/// <param name="variantArgIn">Variant args in.</param>
		/// <param name="variantArgOut">Variant args out.</param>
		/// <returns></returns>
		public Task<bool> TryHandleCommandAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, long commandExecuteOptions, nint variantArgIn, nint variantArgOut)
		{
			var handler = this.GetCommandHandler(commandId);
			if (handler != null)
			{
				return handler.ExecuteCommandAsync(nodes, commandId, focused, commandExecuteOptions, variantArgIn, variantArgOut);
			}

			// A false result tells the project system the command was not handled here, so it may
			// route it to other groups.
			return TplExtensions.FalseTask;
		}

		/// <summary>
		/// Find command handler for given command id if available.
		/// </summary>
		/// <param name="commandId">Target command Id.</param>
		/// <returns>Command Handler or null if not found.</returns>
		private IProjectCommand GetCommandHandler(long commandId)
		{
			// Handlers are created lazily on the first status or execute call, so service imports
			// are only used once a command is queried.
			Initialize();
			return CommandHandlers.FirstOrDefault((c) => c.SupportsCommandID(commandId));
		}

		/// <summary>
		/// Initialize command handlers.
		/// </summary>
		private void Initialize()
		{
			// A null list is the only signal for population; an empty list counts as populated and
			// matches nothing.
			if (this.CommandHandlers is null)
			{
				this.PopulateCommandHanders();
			}
		}
	}
}
