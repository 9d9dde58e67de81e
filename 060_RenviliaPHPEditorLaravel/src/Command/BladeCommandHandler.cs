/*
 * Adds Blade editing behaviour to HTML-content views whose files end in .blade.php. It opens
 * completion while typing, and commits on whitespace, Tab or Enter. It also handles go to
 * definition and F1 help for directives. Typed characters open a completion session through the
 * imported broker and keep it in _completionSession; the whitespace, Tab and Return paths later
 * commit or dismiss it through CompleteWord. Go to definition and help read the Blade token under
 * the caret and look its name up in the project's directive list from GetDirectives.
 */
using PHP.VisualStudio.Language.Navigation;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Renvilia.PHP.Blade;
using Renvilia.PHP.Editor.Laravel.Code;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.PHP.Editor.Laravel.Command
{
    [ContentType("HTML")]
    [Name(nameof(BladeCommandHandler))]
    [Export(typeof(ICommandHandler))]
    [Order]
    public class BladeCommandHandler : ICommandHandler<TypeCharCommandArgs>, INamed,
        ICommandHandler<TabKeyCommandArgs>,
        ICommandHandler<ReturnKeyCommandArgs>,
        ICommandHandler<GoToDefinitionCommandArgs>,
        ICommandHandler<HelpCommandArgs>
    {
        /// <summary>
        /// The file path is matched case-insensitively, so view.BLADE.PHP also counts. A view whose
        /// buffer has no text document is excluded.
        /// </summary>
        static bool IsBladeDocument(EditorCommandArgs args) => args?.TextView != null && args.TextView.TextBuffer.GetTextDocument() is { } doc && doc.FilePath.EndsWith(".blade.php",StringComparison.OrdinalIgnoreCase);

        string INamed.DisplayName => nameof(BladeCommandHandler);

        [Import]
        private IProjectManagerService ProjectManagerService { get; set; }

        [Import]
        private ICompletionBroker CompletionBroker { get; set; }

        /// <summary>
        /// Session from the last trigger; a dismissed session is treated the same as none.
        /// </summary>
        private ICompletionSession _completionSession;

        protected void HandleTypeChar(ITextView view, char ch)
        {
            if (view.GetCaretPos("HTML") is { } caretPos)
            {
                if (_completionSession == null || _completionSession.IsDismissed)
                {
                    // Only letters, digits or '@' can start a session, and not while another
                    // completion is already showing.
                    if (ch.IsAlphanumeric() || ch == '@')
                    {
                        if (!CompletionBroker.IsCompletionActive(view))
                        {
                            // Looks at the character before the caret. With the caret at 10 and
                            // 'a' at 9, the caret is inside a word and nothing is triggered; a
                            // space at 9 lets completion start. A caret at the start of the buffer
                            // also stops here.
                            var position = caretPos.Position - 1;
                            if (position < 0 || position >= caretPos.Snapshot.Length || caretPos.Snapshot.GetText(position,1)[0].IsAlphanumeric())
                            {
                                return;
                            }
                            // Negative tracking keeps the trigger point before any text inserted
                            // at the caret.
                            _completionSession = CompletionBroker.TriggerCompletion(view, caretPos.Snapshot.CreateTrackingPoint(caretPos.Position, PointTrackingMode.Negative), true);
                            return;
                        }
                    }
                }
            }

            // Whitespace typed while a session is open and showing ends it through CompleteWord.
            if (_completionSession != null && !_completionSession.IsDismissed && char.IsWhiteSpace(ch) && CompletionBroker.IsCompletionActive(view))
            {
                CompleteWord();
            }
        }

        /// <summary>
        /// Commits only when the selected item would change the text. If the applicable span
        /// already reads the insertion text (for example, both are foreach), the session is
        /// dismissed so nothing is replaced. No selected item also dismisses.
        /// </summary>
        void CompleteWord()
        {
            if (_completionSession != null)
            {
                var set = _completionSession.SelectedCompletionSet;
                if (set != null)
                {
                    var status = set.SelectionStatus;
                    if (status != null && status.IsSelected)
                    {
                        var currentText = set.ApplicableTo.GetText(set.ApplicableTo.TextBuffer.CurrentSnapshot);
                        var newText = status.Completion.InsertionText;
                        if (currentText != newText)
                        {
                            _completionSession.Commit();
                        }
                        else
                        {
                            _completionSession.Dismiss();
                        }
                    }
                    else
                    {
                        _completionSession.Dismiss();
                    }
                }

            }
        }

        protected void GoToDef(ITextView view)
        {
            var proj = this.ProjectManagerService.TryGetProjectFromObject(view);

            if (view.GetCaretPos("Blade") is { } caretPos)
            {
                // The token cache for the caret's buffer gives the Blade token at the caret, and
                // only directive tokens are looked up.
                if (BladeTokenCache.GetInstance(caretPos.Snapshot.TextBuffer).GetTokenAt(caretPos.Snapshot, caretPos.Position) is { } token)
                {
                    if (token.Classification == BladeBlockType.Directive)
                    {
                        // The name is compared by exact, case-sensitive equality and the first
                        // match wins. GetDirectives lists custom constructs before built-in
                        // keywords, so a custom directive shadows a built-in one with the same
                        // name.
                        string name = caretPos.Snapshot.GetText(token.InnerSpan);
                        var def = proj.GetDirectives().FirstOrDefault(k => k.Name == name);
                        NavigationFactory.GoToDef(def);
                    }
                }
            }
        }

        protected void F1Help(ITextView view)
        {
            var proj = this.ProjectManagerService.TryGetProjectFromObject(view);
            // When there is no Blade caret position, GetValueOrDefault yields a default with a
            // null Snapshot, which the next check catches.
            var caretPos = view.GetCaretPos("Blade").GetValueOrDefault();
            if (caretPos.Snapshot != null && BladeTokenCache.GetInstance(caretPos.Snapshot.TextBuffer).GetTokenAt(caretPos.Snapshot, caretPos.Position) is { } token)
            {
                if (token.Classification == BladeBlockType.Directive)
                {
                    string name = caretPos.Snapshot.GetText(token.InnerSpan);
                    // The cast gives null when no directive matches or the node carries no help,
                    // and then nothing opens.
                    var def = proj.GetDirectives().FirstOrDefault(k => k.Name == name) as INodeWithHelp;
                    def?.F1HelpUrl.OpenF1HelpUrl();
                }
            }
        }

        #region ICommandHandler

        CommandState ICommandHandler<TypeCharCommandArgs>.GetCommandState(TypeCharCommandArgs args) => CommandState.Available;
        bool ICommandHandler<TypeCharCommandArgs>.ExecuteCommand(TypeCharCommandArgs args, CommandExecutionContext executionContext)
        {
            if (IsBladeDocument(args))
            {
                GuardedOperations.Call(this, () => { this.HandleTypeChar(args.TextView, args.TypedChar); });
            }
            // Returning false lets the typed character pass on to the other handlers.
            return false;
        }

        #endregion

        #region ICommandHandler

        CommandState ICommandHandler<TabKeyCommandArgs>.GetCommandState(TabKeyCommandArgs args) => CommandState.Available;
        bool ICommandHandler<TabKeyCommandArgs>.ExecuteCommand(TabKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            // Tab is consumed only while a session is open, whatever the document; otherwise it
            // passes through.
            if (this._completionSession != null && !_completionSession.IsDismissed)
            {
                GuardedOperations.Call(this, () => { this.CompleteWord(); });
                return true;
            }
            return false;
        }

        #endregion
        #region ICommandHandler

        CommandState ICommandHandler<ReturnKeyCommandArgs>.GetCommandState(ReturnKeyCommandArgs args) => CommandState.Available;
        bool ICommandHandler<ReturnKeyCommandArgs>.ExecuteCommand(ReturnKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            // Enter follows the same rule as Tab.
            if (this._completionSession != null && !_completionSession.IsDismissed)
            {
                GuardedOperations.Call(this, () => { this.CompleteWord(); });
                return true;
            }
            return false;
        }

        #endregion

        #region ICommandHandler

        CommandState ICommandHandler<GoToDefinitionCommandArgs>.GetCommandState(GoToDefinitionCommandArgs args) => CommandState.Available;

        bool ICommandHandler<GoToDefinitionCommandArgs>.ExecuteCommand(GoToDefinitionCommandArgs args, CommandExecutionContext executionContext)
        {
            // Reported as handled for any Blade document, even when no directive is found at the
            // caret.
            if (IsBladeDocument(args))
            {
                GuardedOperations.Call(this, () => { this.GoToDef(args.TextView); });
                return true;
            }
            return false;
        }

        #endregion

        #region ICommandHandler

        CommandState ICommandHandler<HelpCommandArgs>.GetCommandState(HelpCommandArgs args) => CommandState.Available;

        bool ICommandHandler<HelpCommandArgs>.ExecuteCommand(HelpCommandArgs args, CommandExecutionContext executionContext)
        {
            if (IsBladeDocument(args))
            {
                GuardedOperations.Call(this, () => { this.F1Help(args.TextView); });
                return true;
            }
            return false;
        }

        #endregion
    }
}
