/*
 * Shared tasks that command handlers return from status queries, covering handled, unhandled and
 * suppressed outcomes.
 */
using System.Threading.Tasks;

using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	internal static class GetCommandStatusResult
	{
		/// <summary>
		/// Adds Supported to the status the caller passes, so Invisible becomes Invisible |
		/// Supported.
		/// </summary>
		public static Task<CommandStatusResult> Handled(string commandText, CommandStatus progressiveStatus)
			=> new CommandStatusResult(true, commandText, progressiveStatus | CommandStatus.Supported).AsTask();
		public static Task<CommandStatusResult> Unhandled { get; } = CommandStatusResult.Unhandled.AsTask();
		public static Task<CommandStatusResult> Suppressed { get; } = Task.FromResult(new CommandStatusResult(true, null, CommandStatus.Invisible));
	}
}
