/*
 * Handles editor commands typed inside Smarty tags: starting and committing completion, expanding
 * block keywords into snippets on Tab, and Go To Definition. Invoke maps the caret into the Smarty
 * buffer and declines any command outside a tag's inner range, leaving it to other handlers. Each
 * handler rebuilds a static table of Construct snippets from the current separators. Token and
 * node lookups come from SmartyPositionBase, and command work runs through GuardedOperations.Call.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Editor.Smarty.Syntax;
using Renvilia.VisualStudio.Shell;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using PHP.VisualStudio.Language.Navigation;
using System;
using System.Linq;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.WebTools.Languages.Shared.Editor;
using PHP.VisualStudio.Language.Intellisense;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    /// <summary>
    /// Represents snippet
    /// </summary>
    internal struct Construct
    {
        /// <summary>
        /// With default separators, new Construct("if", " $name == 'name'", processor) yields End
        /// "{/if}" and Complete " $name == 'name'}{/if}", the text inserted after the keyword. When
        /// isPair is false, End is empty and Complete is just the parameters plus the right
        /// separator.
        /// </summary>
        public readonly string Keyword;
        public readonly string Params;
        public readonly string End;
        public readonly string Complete;
        /// <summary>
        /// Added to the position just past the first closing separator after the insertion point to
        /// place the caret.
        /// </summary>
        public readonly int CaretOffset;

        public Construct(string construct, string parameters, SmartyCodeArtifactProcessor processor, int caretOffset = 0, bool isPair = true)
        {
            SmartyUtils.ThrowIf(string.IsNullOrEmpty(construct), nameof(construct));
            SmartyUtils.ThrowIfNull(parameters, nameof(parameters));
            
            Keyword = construct;
            Params = parameters;
            End = isPair ? processor.LeftSeparator + "/" + construct + processor.RightSeparator : string.Empty;
            Complete = Params + processor.RightSeparator + End;
            CaretOffset = caretOffset;
        }

        public bool IsCompatible(string name)
        {
            return !string.IsNullOrEmpty(name) && Keyword.Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Command handler for Smarty templates.
    /// </summary>
    public class SmartyCommandHandler : SmartyPositionBase, ICommandTarget
    {
        private ITextView _view;
        ICompletionBroker _completion;
        private ICompletionSession _completionSession;

        /// <summary>
        /// Static, so each newly constructed handler replaces the table for every instance, using
        /// its own processor's separators; the table is empty when the collection has no Smarty
        /// processor.
        /// </summary>
        static Construct[] _constructs;

        #region Constructor

        /// <summary>
        /// Creates the smarty command handler.
        /// </summary>
        public SmartyCommandHandler(Func<ArtifactCollection> artifactsGetter, IProjectManagerService service,
            ITextView view, ICompletionBroker completion)
            : base(artifactsGetter, service)
        {
            _view = view;
            _completion = completion;

            SmartyCodeArtifactProcessor processor = SmartyCodeArtifactProcessor.GetArtifactProcessor(_artifactsGetter());
            if (processor != null)
            {
                // The include entry is unpaired and has caret offset -2 with "}". After "
                // file=""}" is inserted, the separator sits 8 characters past the insertion point,
                // so the caret lands at 8 + 1 - 2 = 7, between the two quotes.
                _constructs = new[]{
                    new Construct("for", " $var=$start to $end", processor),
                    new Construct("block", " name='title'", processor),
                    new Construct("capture", " name='foo'", processor),
                    new Construct("foreach", " $arrayvar as $itemvar", processor),
                    new Construct("function", " name=menu level=0", processor),
                    new Construct("if", " $name == 'name'", processor),
                    new Construct("literal", string.Empty, processor),
                    new Construct("nocache", string.Empty, processor),
                    new Construct("php", string.Empty, processor),
                    new Construct("section", " name=array loop=$id", processor),
                    new Construct("setfilter", " filter1", processor),
                    new Construct("strip", string.Empty, processor),
                    new Construct("while", " $var > 0", processor),
                    new Construct("include", " file=\"\"", processor, -processor.RightSeparator.Length - 1, false),
                };
            }
            else
            {
                _constructs = new Construct[0];
            }
        }
        
        #endregion

        #region Private Helpers

        /// <summary>
        /// Maps the caret to the "Smarty Templates" buffer, taking the preceding buffer at
        /// boundaries; Value is read directly, so the mapping must exist.
        /// </summary>
        int GetCaretPos()
        {
            return _view.Caret.Position.Point.GetPoint((b) => b.ContentType.IsOfType("Smarty Templates"), PositionAffinity.Predecessor).Value.Position;
        }

        void SetCaretPos(int position)
        {
            _view.Caret.MoveTo(new SnapshotPoint(_view.TextBuffer.CurrentSnapshot, position));
        }

        #endregion

        #region SmartyCommandHandler
        /// <summary>
        /// Handler for typing characters. Shows autocomplete session
        /// </summary>
        protected void HandleTypeChar(int position, char ch)
        {
            if ((_completionSession == null || _completionSession.IsDismissed) &&
                        (SmartySimpleLexer.IsAlphaNumeric(ch) || ch == '$') && !_completion.IsCompletionActive(_view))
            {
                // position is the caret before the typed character lands, so this checks the
                // character to its left. Typing 'f' right after "{" triggers completion, while
                // typing 'o' after "{f" returns, so completion starts only at a word's first
                // character.
                int lastCharIndex = position - 1;
                if (lastCharIndex < 0 || lastCharIndex >= _view.TextBuffer.CurrentSnapshot.Length ||
                    SmartySimpleLexer.IsAlphaNumeric(_view.TextBuffer.CurrentSnapshot.GetText()[lastCharIndex]))
                    return;

                _completionSession = _completion.TriggerCompletion(_view);
            }
            else if (_completionSession != null && !_completionSession.IsDismissed)
            {
                // While our session is live, typing a character found in SmartyLexer.Delimiter
                // commits or dismisses the current selection.
                if (SmartyLexer.Delimiter.Contains(ch.ToString()) &&
                    _completion.IsCompletionActive(_view))
                    CompleteWord();
            }
        }

        /// <summary>
        /// Handler of pressing enter or tab.
        /// </summary>
        private void CompleteWord()
        {
            // Commits only when an item is selected and its insertion text differs from the text
            // under the applicable span. When the word is already typed in full, or nothing is
            // selected, the session is dismissed instead.
            if (_completionSession != null)
            {
                Microsoft.VisualStudio.Language.Intellisense.CompletionSet set = _completionSession.SelectedCompletionSet;
                if (set != null)
                {
                    CompletionSelectionStatus selectionStatus = set.SelectionStatus;
                    if (selectionStatus != null && selectionStatus.IsSelected)
                    {
                        string selected = set.ApplicableTo.GetText(set.ApplicableTo.TextBuffer.CurrentSnapshot);
                        string toInsert = selectionStatus.Completion.InsertionText;
                        if (selected != toInsert)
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

        /// <summary>
        /// Handler of GoToDef command.
        /// </summary>
        protected void GoToDef(int position)
        {
            INode node;
            ITrackingSpan unused;
            // Nothing happens when no node is found, yet Invoke still reports the command as
            // executed.
            if (TryGetNode(position, _view, out node, out unused, true))
            {
                NavigationFactory.GoToDef(node);
            }
        }
        
        /// <summary>
        /// Check whether we can insert snippet and does it.
        /// </summary>
        private bool InsertSnippet(int position, Construct construct, SmartyCodeArtifactProcessor processor)
        {            
            // Everything from the caret to the end of the buffer, searched for the first left and
            // right separators to find where the tag being typed ends.
            string fragment = _view.TextBuffer.CurrentSnapshot.GetText(position, _view.TextBuffer.CurrentSnapshot.Length - position);
            int startSep = fragment.IndexOf(processor.LeftSeparator, StringComparison.Ordinal);
            int endSep = fragment.IndexOf(processor.RightSeparator, StringComparison.Ordinal);

            using (ITextEdit edt = _view.TextBuffer.CreateEdit())
            {
                //no closing brace or closing brace before opening brace, simply insert closing tag
                if ((endSep < 0) || (startSep >= 0 && (endSep >= startSep)))
                {
                    // Reached when no closing separator lies ahead, or when another tag opens
                    // before this one closes; the full parameters, separator and closing tag are
                    // inserted at the caret.
                    edt.Insert(position, construct.Complete);
                }
                //no content in element, insert closing tag after end
                else if (fragment.Substring(0, endSep).All(SmartySimpleLexer.IsWhitespace))
                {
                    // Both inserts use coordinates of the snapshot the edit was created on, so the
                    // second offset needs no shift for the first. E.g. with "}" right after the
                    // caret, endSep is 0, so the parameters go at the caret and "{/if}" after the
                    // "}", giving "{if $name == 'name'}{/if}".
                    edt.Insert(position, construct.Params);
                    edt.Insert(position + endSep + processor.RightSeparator.Length, construct.End);
                }
                //some content in element, insert closing tag just after closing brace.
                else
                {
                    edt.Insert(position + endSep + processor.RightSeparator.Length, construct.End);
                }
                edt.Apply();
            }

            //place caret to the place specified in Construct description
            fragment = _view.TextBuffer.CurrentSnapshot.GetText(position, _view.TextBuffer.CurrentSnapshot.Length - position);
            // Searches the updated snapshot; in the "if" example the first "}" sits 16 characters
            // past the caret, so the caret moves to position + 17, between the tag and "{/if}".
            var separatorIndex = fragment.IndexOf(processor.RightSeparator, StringComparison.OrdinalIgnoreCase);
            var newPos = position + separatorIndex + processor.RightSeparator.Length + construct.CaretOffset;
            if (separatorIndex >= 0 &&  newPos <= _view.TextBuffer.CurrentSnapshot.Length)
            {
                SetCaretPos(newPos);
            }

            return true;
        }

        private bool InsertSnippet(int position, SmartyCodeArtifactProcessor processor)
        {
            if (processor == null)
                return false;

            SmartyTokens token;
            ITrackingSpan span;
            // A snippet applies only when the token at the caret is a keyword whose text matches a
            // construct. The first match wins, and false lets Tab fall through to other handlers.
            if (TryGetToken(position, _view, out token, out span, true) && token == SmartyTokens.Keyword)
            {
                var tokenText = span.GetSpan(_view.TextBuffer.CurrentSnapshot).GetText();
                foreach (var construct in _constructs)
                {
                    if (construct.IsCompatible(tokenText))
                    {
                        InsertSnippet(position, construct, processor);
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        #region ICommandTarget Members

        public CommandResult Invoke(Guid group, int id, object inputArg, ref object outputArg)
        {
            int position = GetCaretPos();
            ArtifactCollection artifacts = _artifactsGetter();
            // Inclusion plus ContainsInclusive lets a caret right at the inner range's end, just
            // before the closing separator, still count as inside.
            int idx = artifacts.GetItemContainingUsingInclusion(position, true);
            //Position is outside artifact, e.g. HTML code
            if (idx < 0 || !SmartyUtils.ContainsInclusive(artifacts[idx].InnerRange, position))
                return CommandResult.NotSupported;

            if (group == VSConstants.VSStd2K)
            {
                switch ((VSConstants.VSStd2KCmdID)id)
                {
                    case VSConstants.VSStd2KCmdID.TYPECHAR:
                        // Returns NotSupported even after handling, so the character is still
                        // typed by the rest of the command chain.
                        GuardedOperations.Call(this, () => HandleTypeChar(position, (char)(ushort)inputArg));
                        return CommandResult.NotSupported;
                    case VSConstants.VSStd2KCmdID.TAB:
                        if (_completionSession != null && !_completionSession.IsDismissed)
                        {
                            GuardedOperations.Call(this, () => CompleteWord());
                            return CommandResult.Executed;
                        }
                        else if (GuardedOperations.Call(this, () => InsertSnippet(position, SmartyCodeArtifactProcessor.GetArtifactProcessor(artifacts)), false))
                            return CommandResult.Executed;
                        break;
                    case VSConstants.VSStd2KCmdID.RETURN:
                        if (_completionSession != null && !_completionSession.IsDismissed)
                        {
                            GuardedOperations.Call(this, () => CompleteWord());
                            return CommandResult.Executed;
                        }
                        break;
                }
            }
            else if (group == VSConstants.GUID_VSStandardCommandSet97)
            {
                switch ((VSConstants.VSStd97CmdID)id)
                {
                    case VSConstants.VSStd97CmdID.GotoDefn:
                        GuardedOperations.Call(this, () => GoToDef(position));
                        return CommandResult.Executed;
                }
            }
             return CommandResult.NotSupported;
        }

        public void PostProcessInvoke(CommandResult result, Guid group, int id, object inputArg, ref object outputArg)
        {

        }

        /// <summary>
        /// Reports the four handled commands as enabled wherever the caret is; Invoke does the
        /// position check.
        /// </summary>
        public CommandStatus Status(Guid group, int id)
        {
            if (group == VSConstants.VSStd2K)
            {
                switch ((VSConstants.VSStd2KCmdID)id)
                {
                    case VSConstants.VSStd2KCmdID.TYPECHAR:
                    case VSConstants.VSStd2KCmdID.RETURN:
                    case VSConstants.VSStd2KCmdID.TAB:
                        return CommandStatus.SupportedAndEnabled;
                }
            }
            else if (group == VSConstants.GUID_VSStandardCommandSet97)
            {
                switch ((VSConstants.VSStd97CmdID)id)
                {
                    case VSConstants.VSStd97CmdID.GotoDefn:
                        return CommandStatus.SupportedAndEnabled;
                }
            }
            return CommandStatus.NotSupported;
        }
        #endregion
    }
}
