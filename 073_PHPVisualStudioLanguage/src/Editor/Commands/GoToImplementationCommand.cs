/*
 * A MEF command handler for Go To Implementation in Phalanger content that hands the text view to
 * GoToHandler, both to run the command and to decide whether it is available.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.IntelliSense;

namespace PHP.VisualStudio.Language.Editor.Commands
{
    /// <summary>
    /// Handles Ctrl+F12.
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [ContentType("Phalanger")]
    [Name("GoToImplementationCommand")]
    internal sealed class GoToImplementationCommand : ICommandHandler<GoToImplementationCommandArgs>
    {
        #region ICommandHandler

        public string DisplayName => "Go To Implementation";

        public bool ExecuteCommand(GoToImplementationCommandArgs args, CommandExecutionContext executionContext)
        {
            // The returned bool tells the command system whether the command was handled.
            return GoToHandler.HandleGoToImplementation(args.TextView);
        }

        public CommandState GetCommandState(GoToImplementationCommandArgs args)
        {
            // When GoToHandler reports it unavailable, a custom CommandState is returned instead
            // of CommandState.Available.
            if (!GoToHandler.IsGoToImplementationAvailable(args.TextView))
                return new CommandState(true, false, false, true);

            return CommandState.Available;
        }

        #endregion
    }
}
