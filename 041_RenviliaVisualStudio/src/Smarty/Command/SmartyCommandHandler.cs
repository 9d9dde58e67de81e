/*
 * Handles typed characters, Tab, Return and Go To Definition in Smarty views. Typing a letter,
 * digit or "$" that does not follow an alphanumeric character opens a completion session, and
 * typing a lexer delimiter character while that session is open commits or dismisses it. Tab and
 * Return first finish an open session; otherwise Tab expands the keyword at the caret into a
 * snippet taken from a static table built on first use. Go To Definition looks up the node at the
 * caret through the base class and navigates to it.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Smarty;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Renvilia.VisualStudio.Smarty.Utils;
using Microsoft.VisualStudio.Commanding;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Editor;
using PHP.VisualStudio.Language.Navigation;
using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.Command
{
    [Export(typeof(ICommandHandler))]
    [Name("SmartyCommandHandler")]
    [ContentType("Smartyx")]
    public class SmartyCommandHandler : SmartyPositionBase, ICommandHandler<TypeCharCommandArgs>, ICommandHandler<TabKeyCommandArgs>, ICommandHandler<ReturnKeyCommandArgs>, ICommandHandler<GoToDefinitionCommandArgs>
    {
        #region Fields and Properties

        private ICompletionBroker _completion { get; set; }
        /// <summary>
        /// The last session started by this handler; it is never set back to null, so its
        /// IsDismissed flag decides whether it is still open.
        /// </summary>
        private ICompletionSession _completionSession;

        public string DisplayName
        {
            get { return "SmartyCommandHandler"; }
        }

        #endregion

        #region Constructor

        [ImportingConstructor]
        public SmartyCommandHandler(IProjectManagerService service, ICompletionBroker completion)
            : base(service)
        {
            _completion = completion;
        }

        #endregion

        #region Help methods

        private void SetCaretPos(ITextView view, int position, ITextSnapshot snapshot)
        {
            view.Caret.MoveTo(new SnapshotPoint(snapshot, position));
        }

        #endregion;

        #region Handling methods

        /// <summary>
        /// Does nothing unless the caret maps into the Smarty part of the view.
        /// </summary>
        protected void HandleTypeChar(ITextView view, char ch)
        {
            var caretPosition = view.GetCaretPos("Smarty");

            if (caretPosition != null)
            {
                // A new session is started only when no session from this handler is open and the
                // broker reports none active in the view.
                if (_completionSession == null || _completionSession.IsDismissed)
                {
                    if (SmartySimpleLexer.IsAlphaNumeric(ch) || ch == '$')
                    {
                        if (_completion.IsCompletionActive(view) == false)
                        {
                            // the session should not be active before at this point
                            int previousPosition = caretPosition.Value.Position - 1;

                            // With the caret at offset 0 there is no preceding character, so no
                            // completion is triggered.
                            if (previousPosition < 0 || previousPosition >= caretPosition.Value.Snapshot.Length)
                                return;

                            var previousChar = caretPosition.Value.Snapshot.GetText(previousPosition, 1)[0];
                            // Keeps completion from reopening in the middle of a word: "$" typed
                            // after "{" triggers it, but "b" typed after "a" does not.
                            if (SmartySimpleLexer.IsAlphaNumeric(previousChar))
                                return;

                            // the completion was not initialized
                            _completionSession = _completion.TriggerCompletion(view, caretPosition.Value.Snapshot.CreateTrackingPoint(caretPosition.Value.Position, PointTrackingMode.Positive), true);
                            return;
                        }
                    }
                }
            }

            // Reached when no new session was triggered; a delimiter character ends the current
            // word.
            if (_completionSession != null &&
                _completionSession.IsDismissed == false &&
                SmartyLexer.Delimiter.Contains(ch.ToString()) &&
                _completion.IsCompletionActive(view))
            {
                CompleteWord();
            }
        }

        /// <summary>
        /// Commits the selected completion unless the text it would replace already equals its
        /// insertion text, in which case committing would change nothing and the session is
        /// dismissed instead; with no selection the session is dismissed, and with no completion
        /// set nothing happens.
        /// </summary>
        private void CompleteWord()
        {
            if (_completionSession != null)
            {
                var completionSet = _completionSession.SelectedCompletionSet;
                if (completionSet != null)
                {
                    var selStatus = completionSet.SelectionStatus;
                    if (selStatus != null && selStatus.IsSelected)
                    {
                        string end = completionSet.ApplicableTo.GetText(completionSet.ApplicableTo.TextBuffer.CurrentSnapshot);
                        string insertionText = selStatus.Completion.InsertionText;
                        if (end != insertionText)
                            _completionSession.Commit();
                        else
                            _completionSession.Dismiss();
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
            var caretPosition = view.GetCaretPos("Smarty");
            if (caretPosition != null)
            {
                // Uses the base class lookup at the caret offset; the tracking span it returns is
                // not used.
                if (TryGetNode(caretPosition.Value.Position, view, caretPosition.Value.Snapshot.TextBuffer, out INode node, out ITrackingSpan _span, true))
                {
                    NavigationFactory.GoToDef(node);
                }
            }
        }

        /// <summary>
        /// Inserts the construct's completion text at the given point as one buffer edit and always
        /// returns true.
        /// </summary>
        private bool InsertSnippet(ITextView view, SnapshotPoint position, Construct construct)
        {
            var start = "{";
            var end = "}";
            SmartyUtils.GetSmartyDelimiters(_service.TryGetProjectFromObject(view), ref start, ref end);
            using (var edit = position.Snapshot.TextBuffer.CreateEdit())
            {
                edit.Insert(position, construct.Complete);
                edit.Apply();   
            }
            return true;
        }

        /// <summary>
        /// Expands only when the token at the caret is a Smarty keyword; its text is matched
        /// against the table and the first compatible construct is inserted at the caret. With the
        /// caret after "if", Tab inserts " $name == 'name'}{/if}". Returns false when nothing
        /// matches, so the Tab key is left to other handlers.
        /// </summary>
        private bool InsertSnippet(ITextView view)
        {
            ensureConstructors(view);
            var caretPosition = view.GetCaretPos("Smarty");
            if (caretPosition != null)
            {
                if (TryGetToken(caretPosition.Value.Position, caretPosition.Value.Snapshot.TextBuffer, out SmartyTokens token, out var _span, true) && token == SmartyTokens.SmartyKeyword)
                {
                    var constructName = _span.GetSpan(caretPosition.Value.Snapshot).GetText();
                    foreach (var construct in _constructs)
                    {
                        if (construct.IsCompatible(constructName))
                        {
                            InsertSnippet(view, caretPosition.Value, construct);
                            return true;
                        }
                    }
                }                         
            }

            return false;
        }

        #endregion

        #region ICommandHandler<TypeCharCommandArgs>

        CommandState ICommandHandler<TypeCharCommandArgs>.GetCommandState(TypeCharCommandArgs args)
        {
            return CommandState.Available;
        }

        /// <summary>
        /// Returns false so the typed character still goes on to the next handler after completion
        /// handling.
        /// </summary>
        bool ICommandHandler<TypeCharCommandArgs>.ExecuteCommand(TypeCharCommandArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            GuardedOperations.Call(this, () => HandleTypeChar(view, args.TypedChar));
            return false;
        }

        #endregion

        #region ICommandHandler<TabCommandArgs>
        CommandState ICommandHandler<TabKeyCommandArgs>.GetCommandState(TabKeyCommandArgs args)
        {
            return CommandState.Available;
        }

        /// <summary>
        /// An open session takes precedence: Tab completes the word and is consumed. Otherwise Tab
        /// is consumed only if a snippet was inserted.
        /// </summary>
        bool ICommandHandler<TabKeyCommandArgs>.ExecuteCommand(TabKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            if (_completionSession != null && _completionSession.IsDismissed == false)
            {
                GuardedOperations.Call(this, CompleteWord);
                return true;
            }

            if (GuardedOperations.Call(this, () => { return this.InsertSnippet(view); }, defaultValue: false))
            {
                return true;
            }
            return false;
        }

        #endregion

        #region ICommandHandler<ReturnKeyCommandArgs>

        CommandState ICommandHandler<ReturnKeyCommandArgs>.GetCommandState(ReturnKeyCommandArgs args)
        {
            return CommandState.Available;
        }

        /// <summary>
        /// Return is consumed only to finish an open completion session; otherwise it passes
        /// through unchanged.
        /// </summary>
        bool ICommandHandler<ReturnKeyCommandArgs>.ExecuteCommand(ReturnKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            if (_completionSession != null && _completionSession.IsDismissed == false)
            {
                GuardedOperations.Call(this, CompleteWord);
                return true;
            }
            return false;
        }

        #endregion

        #region ICommandHandler<GoToDefinitionCommandArgs>

        CommandState ICommandHandler<GoToDefinitionCommandArgs>.GetCommandState(GoToDefinitionCommandArgs args)
        {
            return CommandState.Available;
        }

        /// <summary>
        /// Static, so one table is shared by every handler instance; it is built once with the
        /// project of the first view that needs it, and each Construct reads delimiters through
        /// that project.
        /// </summary>
        private static Construct[] _constructs;
        private void ensureConstructors(ITextView view)
        {
            if (_constructs == null)
            {
                var project = _service.TryGetProjectFromObject(view);
                // "include" is the only single tag here; it has no closing tag and a caret offset
                // of -2.
                _constructs = new Construct[] {
                    new Construct("for", " $var=$start to $end", project),
                    new Construct("block", " name='title'", project),
                    new Construct("capture", " name='foo'", project),
                    new Construct("foreach", " $arrayvar as $itemvar", project),
                    new Construct("function", " name=menu level=0", project),
                    new Construct("if", " $name == 'name'", project),
                    new Construct("literal", "", project),
                    new Construct("nocache", "", project),
                    new Construct("php", "", project),
                    new Construct("section", " name=array loop=$id", project),
                    new Construct("setfilter", " filter1", project),
                    new Construct("strip", "", project),
                    new Construct("while", " $var > 0", project),
                    new Construct("include", " file=\"\"", project, caretOffset: -2, isPair: false)
                };
            }
        }

        /// <summary>
        /// Builds the snippet table as well, then returns false so the command also reaches other
        /// handlers.
        /// </summary>
        bool ICommandHandler<GoToDefinitionCommandArgs>.ExecuteCommand(GoToDefinitionCommandArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            ensureConstructors(view);
            GuardedOperations.Call(this, () => GoToDef(view));
            return false;
        }

        #endregion
    }
}
