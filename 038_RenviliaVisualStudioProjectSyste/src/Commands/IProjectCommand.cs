using System.Collections.Immutable;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
    /// <summary>
    /// One command of a command set handler, for the command IDs it supports.
    /// </summary>
    internal interface IProjectCommand
    {
        bool SupportsCommandID(long cmdId);

        Task<CommandStatusResult> GetCommandStatusAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, string commandText, CommandStatus progressiveStatus);

        Task<bool> ExecuteCommandAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, long commandExecuteOptions, nint variantArgIn, nint variantArgOut);
    }
}
