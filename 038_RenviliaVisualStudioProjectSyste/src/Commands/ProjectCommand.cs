using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	/// <summary>
	/// Basic class for each command. It provides functionality for decide wether command supports command.
	/// </summary>
	internal abstract class ProjectCommand : IProjectCommand
	{
		public abstract Task<CommandStatusResult> GetCommandStatusAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, string commandText, CommandStatus progressiveStatus);
		public abstract Task<bool> ExecuteCommandAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, long commandExecuteOptions, nint variantArgIn, nint variantArgOut);

		/// <summary>
		/// The command set related to this handler.
		/// </summary>
		protected long[] CommandIDs { get; }

		/// <summary>
		/// Initialize one command.
		/// </summary>
		/// <param name="cmdId">Command ID.</param>
		/// <param name="dynamicMaxCount">If defined (value > 0) It will create multiple ids with <paramref name="cmdId"/> as start id.</param>
		public ProjectCommand(long cmdId, int dynamicMaxCount = 0)
		{
			// Zero or a negative count means a single fixed ID.
			if (dynamicMaxCount <= 0)
			{
				this.CommandIDs = new long[] { cmdId };
			}
			else
			{
				var ids = new List<long>();
				for (var i = 0; i < dynamicMaxCount; ++i)
				{
					// For example start 100 and count 3 give IDs 100, 101 and 102.
					ids.Add(cmdId + i);
				}

				this.CommandIDs = ids.ToArray();
			}
		}

		/// <summary>
		/// Initialize command with given ids. <see cref="ProjectCommand(long, int)"/>.
		/// </summary>
		/// <param name="cmdIds">Command Ids.</param>
		public ProjectCommand(long[] cmdIds)
		{
			// The array is kept as given; a null array makes SupportsCommandID throw.
			this.CommandIDs = cmdIds;
		}

		/// <summary>
		/// Check whether <paramref name="cmdId"/> is contained inside command set.
		/// </summary>
		/// <param name="cmdId">Command ID.</param>
		/// <returns>True if contained.</returns>
		public bool SupportsCommandID(long cmdId) => this.CommandIDs.Contains(cmdId);
	}
}
