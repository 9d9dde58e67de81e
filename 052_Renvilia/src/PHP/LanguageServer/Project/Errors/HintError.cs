/*
 * Error info that carries a refactoring code action as a hint. Its message is the localized hint
 * label followed by the action's title, and its format resources come from the same resource
 * manager.
 */
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Refactoring.CodeActions;

namespace Renvilia.PHP.LanguageServer.Project.Errors
{
    internal sealed class HintError : ErrorInfo
    {
        public ICodeAction CodeAction { get; }

        public HintError(ICodeAction action)
            : base(7103, nameof(HintError), (ErrorSeverity)(-1), ErrorGroup.NoError)
        {
            // A null action is rejected because FormatString reads its Title.
            this.CodeAction = action ?? throw new ArgumentNullException(nameof(action));
        }

        /// <summary>
        /// Gets complete message of the error.
        /// </summary>
        public override string FormatString => Resources.Resources.Hint + ": " + this.CodeAction.Title;

        protected override System.Resources.ResourceManager FormatStringResourceManager => Resources.Resources.ResourceManager;
    }
}
