/*
 * Handles typing, Tab, Enter, Go To Definition and F1 for Twigx views within the editor's command
 * chain. Every handler first has the buffer's TwigAstProvider run EnsureTables, then works from
 * the caret mapped into the Twig and Twigx buffers and from the token the TwigTokenCache prefers
 * at the Twigx caret. Typing opens or commits the completion session held in _completionSession,
 * which Tab and Enter also resolve. Failing that, Tab expands a tag word found in _constructs into
 * a tag snippet. Go To Definition and F1 resolve the preferred token to an AST node, then navigate
 * to it or open its help.
 */
namespace Renvilia.VisualStudio.Twig.Command
{
    using System;
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Commanding;
    using Microsoft.VisualStudio.Text.Editor.Commanding.Commands;
    using Microsoft.VisualStudio.Utilities;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Editor;
    using Renvilia.VisualStudio.Twig.Code;
    using Renvilia.VisualStudio.Twig.Common;
    using Renvilia.VisualStudio.Editor.Htmlx;
    using Renvilia.VisualStudio.Shell;
    using System.Collections.Generic;
    using Microsoft.VisualStudio.Language.Intellisense;
    using Renvilia.PHP.Nodes;
    using Renvilia.PHP.Nodes.Providers;
    using System.Linq;
    using Microsoft.VisualStudio.Text.Projection;
    using global::PHP.VisualStudio.Language.Navigation;

    /// <summary>
    /// Twig command handling:
    /// <list type="bullet">
    /// <item><description>Intellisense completion</description></item>
    /// <item><description>Code insertion</description></item>
    /// <item><description>Navigation</description></item>
    /// </list>
    /// </summary>
    [Export(typeof(ICommandHandler))]
    [ContentType("Twigx")]
    [Name("TwigController")]
    [Order]
    public class TwigCommandHandler :
        ICommandHandler<TypeCharCommandArgs>,
        ICommandHandler<TabKeyCommandArgs>,
        ICommandHandler<ReturnKeyCommandArgs>,
        ICommandHandler<GoToDefinitionCommandArgs>,
        ICommandHandler<HelpCommandArgs>
    {
        /// <summary>
        /// Project manager instance.
        /// </summary>
        IProjectManagerService _service;

        /// <summary>
        /// Completion service.
        /// </summary>
        ICompletionBroker _completion;

        /// <summary>
        /// Current completion session service.
        /// </summary>
        ICompletionSession _completionSession;


        /// <summary>
        /// Twig tags and their params used for code snippets insertion.
        /// </summary>
        static Dictionary<string, Construct> _constructs;

        static readonly char[] _whitespace = { ' ', '\t', '\r', '\n', '%' };

        /// <summary>
        /// Constructor processed by MEF.
        /// </summary>
        [ImportingConstructor]
        public TwigCommandHandler(
            IProjectManagerService service,
            ICompletionBroker completion
            )
        {
            _service = service;
            _completion = completion;

            // The table is static, so it is rebuilt each time a handler is constructed and shared
            // by all instances. Keys are the token texts InsertSnippet looks up at the caret,
            // compared through CosntructComparer. Import, include, set and else pass null as the
            // third argument, where the others give an end tag word.
            _constructs = new Dictionary<string, Construct>(new CosntructComparer())
            {
                { "verbatim", new Construct("verbatim", string.Empty, "endverbatim", 0) },
                { "import", new Construct("import", " 'template' as alias", null, -13) },
                { "include", new Construct("include", " 'template' ", null, -4) },
                { "set", new Construct("set", " variable = value ", null, -3) },
                { "with", new Construct("with", string.Empty, "endwith", 0) },
                { "filter", new Construct("filter", " name ", "endfilter", -3) },
                { "autoescape", new Construct("autoescape", " 'html'", "endautoescape", -3) },
                { "spaceless", new Construct("spaceless", string.Empty, "endspaceless", 0) },
                { "embed", new Construct("embed", "  ", "endembed", -3) },
                { "if", new Construct("if", " condition ", "endif", -3) },
                { "else", new Construct("else", string.Empty, null, 0) },
                { "for", new Construct("for", " i in values ", "endfor", -3) },
            };
        }

        /// <summary>
        /// Services need to update, parse, etc.
        /// </summary>
        private void EnsureTables(ITextView view, ITextBuffer buffer)
        {
            // Called first by every command handler here, so the AST provider for the subject
            // buffer has its tables set up before completion, navigation or help use it.
            TwigAstProvider.GetProvider(buffer).EnsureTables(_service, view);
        }

        /// <summary>
        /// Position caret in the current view.
        /// </summary>
        void SetCaretPos(ITextView view, int position)
        {
            // The point is built on the view's current snapshot, so callers must pass an offset
            // that is valid in that snapshot.
            view.Caret.MoveTo(new SnapshotPoint(view.TextSnapshot, position));
            
        }

        /// <summary>
        /// Read from the language preferences on every access, so a change to the auto-list setting
        /// applies on the next keystroke.
        /// </summary>
        private bool AutolistMembers => EngineUtils.GetLanguagePreferences3(TwigConstants.LanguageGuid).fAutoListMembers != 0;

        #region INamed

        string INamed.DisplayName => "TwigController";

        #endregion

        /// <summary>
        /// Called after a character has been typed.
        /// </summary>
        protected void HandleTypeChar(ITextView view, char ch)
        {
            // Both caret positions are nullable. Completion runs only when the caret maps into
            // both the Twig and Twigx buffers and auto-listing is on.
            var pointTwig = view.GetCaretPos("Twig");
            var pointTwigx = view.GetCaretPos("Twigx");

            if (AutolistMembers && pointTwig != null && pointTwigx != null)
            {
                // ensure touched token, so it is definitelly correctly parsed and substituted by PHP Parser:
                var prefered = TwigTokenCache.GetInstance(pointTwigx.Value.Snapshot.TextBuffer)
                    .GetPreferedToken(pointTwigx.Value);

                var text = pointTwig.Value.Snapshot.GetText();

                // Only process an alpha numeric char
                if (_completionSession == null || _completionSession.IsDismissed)
                {
                    // A session starts only at the start of a word: no session is open in the
                    // view, the character before the caret is not alphanumeric, and the typed
                    // character is. With "{{ " before the caret, typing 'u' sees ' ' at Position -
                    // 1 and triggers; a second letter sees 'u' there and does not.
                    if (_completion.GetSessions(view).Count == 0
                        && pointTwig.Value.Position > 0
                        && pointTwig.Value.Position <= text.Length
                        && !EngineUtils.IsAlphaNumeric(text[pointTwig.Value.Position - 1])
                        && EngineUtils.IsAlphaNumeric(ch))
                    {
                        int pos = pointTwig.Value.Position - 1;
                        // Position is already at least 1 here, so this keeps Position - 1 inside
                        // the snapshot. The tracking point uses Positive mode, so it moves right
                        // when text is inserted at the caret.
                        if (pos >= 0 && pos < pointTwig.Value.Snapshot.Length)
                        {
                            // Trigger the member completion command
                            _completionSession = _completion.TriggerCompletion(
                                view,
                                pointTwig.Value.Snapshot.CreateTrackingPoint(pointTwig.Value.Position, PointTrackingMode.Positive),
                                true);

                            return;
                        }
                    }
                }

                // Commit the member word if the session is open and the char typed is not alphanumeric
                if (_completionSession != null && !_completionSession.IsDismissed && !EngineUtils.IsAlphaNumeric(ch))
                {
                    // A non-alphanumeric character ends the word, so the open session is committed
                    // or dismissed before the character goes on down the command chain.
                    CompleteWord();
                }
            }
        }

        /// <summary>
        /// Complete an intellisense session.
        /// </summary>
        private void CompleteWord()
        {
            // With no session or no selected completion set there is nothing to resolve, and any
            // session is left as it is.
            if (_completionSession == null)
                return;

            var set = _completionSession.SelectedCompletionSet;
            if (set == null)
                return;

            var status = set.SelectionStatus;
            if (status != null && status.IsSelected)
            {
                var snapshot = set.ApplicableTo.TextBuffer.CurrentSnapshot;
                var text = set.ApplicableTo.GetText(snapshot);
                // The text under the completion's applicable span is compared ordinally with the
                // selected insertion text. Typed "fo" with "for" selected commits to "for"; typed
                // "for" with "for" selected dismisses, since the text already matches.
                var completion = status.Completion.InsertionText;

                // If not equal then user has not made any selection - unfortunatelly this does not handle match case
                if (text != completion)
                    _completionSession.Commit();
                else
                    _completionSession.Dismiss();
            }
            else
                _completionSession.Dismiss();
        }

        /// <summary>
        /// Go to definition command.
        /// </summary>
        protected void GoToDef(ITextView view, ITextBuffer buffer)
        {
            // Navigation happens only when both carets map, a preferred token exists and the AST
            // returns a node for that token's text and position.
            var pointTwig = view.GetCaretPos("Twig");
            var pointTwigx = view.GetCaretPos("Twigx");

            if (pointTwig != null && pointTwigx != null)
            {
                // GetAstProvider runs EnsureTables again, after the command handler already did.
                var ast = GetAstProvider(view, buffer);
                INode node;

                var prefered = TwigTokenCache.GetInstance(buffer)
                    .GetPreferedToken(pointTwigx.Value);

                if (prefered != null)
                    if ((node = ast.GetNode(prefered.Value.Text, prefered.Value.Position)) != null)
                        NavigationFactory.GoToDef(node);
            }
        }

        private void InsertSnippet(ITextView view, Construct construct, SnapshotPoint point)
        {
            // get current line
            string text = point.Snapshot.GetText();

            // b and d are the next "{%" and "%}" at or after the caret, or -1 if absent. If "%}"
            // is missing, or a "{%" comes first so that "%}" belongs to a later tag, the whole
            // construct text is inserted. For "{% if  %}{% x %}" with the caret at 5, b = 9 and d
            // = 7 and only blanks lie between, so Params go at the caret and End after "%}".
            int b = text.IndexOf("{%", point.Position, StringComparison.Ordinal);

            int d = text.IndexOf("%}", point.Position, StringComparison.Ordinal);

            // Both inserts share one edit, so their positions refer to the snapshot before the
            // edit. d + 2 therefore still means just past the original "%}", even though Params
            // was inserted earlier in the text.
            using (var edit = point.Snapshot.TextBuffer.CreateEdit())
            {
                // insert closing "%}" when node is not closed
                // insert any construct parameters:
                if (d < 0 || (b >= 0 && d >= b))
                {
                    // insert after {%
                    edit.Insert(point.Position, construct.Complete);
                }
                else if (text.Substring(point.Position, d - point.Position).All(EngineUtils.IsWhitespace))
                {
                    // insert new params and insert closing "%}" with new construct tag:
                    edit.Insert(point.Position, construct.Params);
                    edit.Insert(d + 2, construct.End);
                }
                else
                {
                    // insert closing "%}" with new construct tag
                    edit.Insert(d + 2, construct.End);
                }

                // Snapshots do not change after an edit, so point.Snapshot below still reads the
                // pre-edit text, and b and d still line up with it.
                edit.Apply();
            }

            // update text:
            text = point.Snapshot.GetText(point.Position, point.Snapshot.Length - point.Position);

            // For example, caret 10, "%}" at d = 11 and Params " condition " (11 chars) with
            // offset -3 gives 11 + 11 + 2 - 3 = 21. That puts the caret inside the inserted
            // parameters.
            int caret_pos = d + construct.Params.Length + 2 + construct.CaretOffset;

            // The same case tests are run again on the pre-edit text, so the caret rule follows
            // the edit that was made. For example, with the caret at 5, a Complete text whose "%}"
            // is at index 10 and offset -3, the caret lands at 5 + 10 + 2 - 3 = 14. If Complete
            // holds no "%}", caret_pos is -1 and the caret is not moved.
            if (d < 0 || (b >= 0 && d >= b))
            {
                // The whole construct was inserted at the caret, so the closing "%}" lies inside it.
                int e = construct.Complete.IndexOf("%}", StringComparison.Ordinal);
                caret_pos = e < 0 ? -1 : point.Position + e + 2 + construct.CaretOffset;
            }
            else if (!text.Substring(0, d - point.Position).All(EngineUtils.IsWhitespace))
            {
                // Params were not inserted, so the caret goes just past the existing "%}".
                caret_pos = d + 2;
            }

            // The bound is taken from the buffer's current snapshot, so it includes the inserted
            // text.
            if (caret_pos >= 0 && caret_pos <= point.Snapshot.TextBuffer.CurrentSnapshot.Length)
            {
                SetCaretPos(view, caret_pos);
            }
        }

        /// <summary>
        /// Returns true only when a snippet was inserted, which makes the Tab handler consume the
        /// key. With no token, or a token text that is not a key in _constructs, Tab goes to the
        /// next handler.
        /// </summary>
        private bool InsertSnippet(ITextView view, ITextBuffer buffer)
        {
            var pointTwig = view.GetCaretPos("Twig");
            var pointTwigx = view.GetCaretPos("Twigx");

            if (pointTwig != null && pointTwigx != null)
            {
                var prefered = TwigTokenCache.GetInstance(buffer)
                    .GetPreferedToken(pointTwigx.Value);

                if (prefered != null)
                    if (_constructs.TryGetValue(prefered.Value.Text, out var construct))
                    {
                        // The Twigx caret point is passed, so the snippet offsets are computed on
                        // the Twigx buffer's text.
                        InsertSnippet(view, construct, pointTwigx.Value);
                        return true;
                    }
            }

            return false;
        }

        /// <summary>
        /// Opens the F1 help of the node under the caret.
        /// </summary>
        protected void F1Help(ITextView view, ITextBuffer buffer)
        {
            var pointTwig = view.GetCaretPos("Twig");
            var pointTwigx = view.GetCaretPos("Twigx");

            // Help opens only when the Twig caret's snapshot is a projection snapshot and the node
            // for the preferred token implements INodeWithHelp.
            if (pointTwig != null)
            {
                if (pointTwig.Value.Snapshot is IProjectionSnapshot)
                {
                    var ast = GetAstProvider(view, buffer);
                    INode node;

                    var prefered = TwigTokenCache.GetInstance(buffer).GetPreferedToken(pointTwigx.Value);

                    if (prefered != null)
                        if ((node = ast.GetNode(prefered.Value.Text, prefered.Value.Position)) != null)
                        {
                            if (node is INodeWithHelp nodeWithHelp)
                                ContentTypeExtensions.OpenF1HelpUrl(nodeWithHelp.F1HelpUrl);
                        }
                }
            }
        }

        /// <summary>
        /// Get Twig auto-completion provider.
        /// </summary>
        /// <param name="view">View to update.</param>
        /// <param name="buffer">Buffer to update.</param>
        /// <returns>Twig cached provider.</returns>
        private TwigAstProvider GetAstProvider(ITextView view, ITextBuffer buffer)
        {
            // EnsureTables runs on the buffer's provider before it is returned, so GoToDef and
            // F1Help query tables set up for this view.
            var provider = TwigAstProvider.GetProvider(buffer);

            provider.EnsureTables(_service, view);

            return provider;
        }

        /// <summary>
        /// Every command here reports Available, whatever the caret position or content.
        /// </summary>
        CommandState ICommandHandler<TypeCharCommandArgs>.GetCommandState(TypeCharCommandArgs args)
        {
            return CommandState.Available;
        }

        /// <summary>
        /// Returns false so the typed character continues to the next handler and is inserted as
        /// usual; the completion work runs inside GuardedOperations.Call.
        /// </summary>
        bool ICommandHandler<TypeCharCommandArgs>.ExecuteCommand(TypeCharCommandArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            var buffer = args.SubjectBuffer;

            EnsureTables(view, buffer);
            GuardedOperations.Call(this, () => HandleTypeChar(view, args.TypedChar));

            return false;
        }

        CommandState ICommandHandler<TabKeyCommandArgs>.GetCommandState(TabKeyCommandArgs args)
        {
            return CommandState.Available;
        }

        bool ICommandHandler<TabKeyCommandArgs>.ExecuteCommand(TabKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            var buffer = args.SubjectBuffer;

            EnsureTables(view, buffer);

            // An open session takes priority, and Tab resolves it and is consumed. Only without
            // one does Tab try a snippet; if that fails it returns false, so the key is passed on.
            if (_completionSession != null && !_completionSession.IsDismissed)
            {
                GuardedOperations.Call(this, () => CompleteWord());
                return true;
            }

            if (GuardedOperations.Call(this, () => InsertSnippet(view, buffer), false))
                return true;

            return false;
        }

        CommandState ICommandHandler<ReturnKeyCommandArgs>.GetCommandState(ReturnKeyCommandArgs args)
        {
            return CommandState.Available;
        }

        bool ICommandHandler<ReturnKeyCommandArgs>.ExecuteCommand(ReturnKeyCommandArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            var buffer = args.SubjectBuffer;

            EnsureTables(view, buffer);

            // Enter is consumed only to resolve an open completion session. With none it returns
            // false and the key is handled further down the chain.
            if (_completionSession != null && !_completionSession.IsDismissed)
            {
                GuardedOperations.Call(this, () => CompleteWord());
                return true;
            }

            return false;
        }

        CommandState ICommandHandler<GoToDefinitionCommandArgs>.GetCommandState(GoToDefinitionCommandArgs args)
        {
            return CommandState.Available;
        }

        bool ICommandHandler<GoToDefinitionCommandArgs>.ExecuteCommand(GoToDefinitionCommandArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            var buffer = args.SubjectBuffer;

            EnsureTables(view, buffer);

            GuardedOperations.Call(this, () => GoToDef(view, buffer));
            
            // Returns true even when no definition is found, so no later handler in the chain gets
            // the command.
            return true;
        }


        CommandState ICommandHandler<HelpCommandArgs>.GetCommandState(HelpCommandArgs args)
        {
            return CommandState.Available;
        }

        bool ICommandHandler<HelpCommandArgs>.ExecuteCommand(HelpCommandArgs args, CommandExecutionContext executionContext)
        {
            var view = args.TextView;
            var buffer = args.SubjectBuffer;

            EnsureTables(view, buffer);

            GuardedOperations.Call(this, () => F1Help(view, buffer));

            // As with Go To Definition, the command is always reported handled, whether or not
            // help was opened.
            return true;
        }
    }
}
