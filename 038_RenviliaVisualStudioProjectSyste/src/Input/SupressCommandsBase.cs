/*
 * Project command base that hides its commands on a node: the status query always reports them
 * suppressed and execution always declines, leaving the command to other handlers.
 */
using System.Threading.Tasks;
using Renvilia.VisualStudio.ProjectSystem.Commands;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Threading;

namespace Renvilia.VisualStudio.ProjectSystem.Input
{
    internal class SupressCommandsBase : AbstractSingleNodeProjectCommand
    {
        protected override Task<CommandStatusResult> GetCommandStatusAsync(IProjectTree node, bool focused, string commandText, CommandStatus progressiveStatus)
        {
            return GetCommandStatusResult.Suppressed;
        }

        protected override Task<bool> TryHandleCommandAsync(IProjectTree node, bool focused, long commandExecuteOptions, nint variantArgIn, nint variantArgOut)
        {
            // A false result tells the command chain this handler did not handle the command.
            return TplExtensions.FalseTask;
        }
    }
}
