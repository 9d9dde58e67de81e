/*
 * Handles editor commands whose caret falls inside a Twig artifact of the buffer. Typed characters
 * can start an IntelliSense session or commit an open one. Tab and Enter commit an open session,
 * and Tab otherwise expands the keyword before the caret into a snippet from the construct table.
 * F1 and Go To Definition resolve the token under the caret to a node through TwigAstProvider.
 * Invoke maps the caret, checks the containing artifact and then dispatches through
 * GuardedOperations.Call, and the completion session field is shared by HandleTypeChar,
 * CompleteWord and the Tab and Enter cases.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Permissions;
using System.Windows;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Shell.Services;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Shared.Editor;
using PHP.VisualStudio.Language.Navigation;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Describes one snippet: the keyword that selects it, the text inserted after the keyword, the
    /// closing tag, and a caret adjustment applied after insertion.
    /// </summary>
    internal struct Construct
    {
        public readonly string Keyword;
        public readonly string Params;
        public readonly string End;
        public readonly string Complete;
        public readonly int CaretOffset;

        /// <summary>
        /// An empty end gives no closing tag; otherwise the end is wrapped in a tag. For "if" with
        /// parameters "  " and end "endif", End is "{% endif %}" and Complete is "   %}{% endif
        /// %}", that is, the parameters, a space and "%}", then the closing tag. An empty keyword
        /// or a null parameter string is rejected by the EngineUtils checks before any field is
        /// set.
        /// </summary>
        public Construct(string construct, string parameters, string end, int caretOffset = 0)
        {
            EngineUtils.ThrowIf(String.IsNullOrEmpty(construct), "construct");
            EngineUtils.ThrowIfNull(parameters, "parameters");

            this.Keyword = construct;
            this.Params = parameters;
            this.End = String.IsNullOrEmpty(end) ? String.Empty : "{% " + end + " %}";
            this.Complete = this.Params + " %}" + this.End;
            this.CaretOffset = caretOffset;
        }

        /// <summary>
        /// Compares the keyword with ordinal rules, ignoring case; a null or empty name never
        /// matches.
        /// </summary>
        public bool IsCompatible(string name)
        {
            return !String.IsNullOrEmpty(name) && Keyword.Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Lets the construct table find typed keywords regardless of case, so "For" and "for" pick the
    /// same snippet.
    /// </summary>
    internal class CosntructComparer : IEqualityComparer<string>
    {
        #region IEqualityComparer<string> Members

        public bool Equals(string x, string y)
        {
            return x.Equals(y, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Hashing the invariant lowercase form gives strings that Equals treats as equal, such as
        /// "If" and "if", the same hash code, which the dictionary needs in order to find them.
        /// </summary>
        public int GetHashCode(string obj)
        {
            return obj.ToLowerInvariant().GetHashCode();
        }

        #endregion
    }

    public class TwigCommandHandler : ICommandTarget
    {
        #region Members

        /// List of whitespaces.
        private static char[] _whitespace = { (char)' ', '\t', '\r', '\n', (char)'%' };

        /// <summary>
        /// Returns the buffer's current artifacts; it is invoked again on each command, so each
        /// lookup sees the latest set.
        /// </summary>
        private Func<ArtifactCollection> _artifactsGetter;
        private IProjectManagerService _service;

        private ITextView _view;
        private ITextBuffer _buffer;
        private ICompletionBroker _completion;
        /// <summary>
        /// The session started by HandleTypeChar and later read by CompleteWord and the Tab and
        /// Enter cases; null or dismissed means no session is active.
        /// </summary>
        private ICompletionSession _completionSession;

        // Key set of constructs MUST be the same as keywords in TwigContentTypes

        private static Dictionary<string, Construct> _constructs;

        #endregion

        public TwigCommandHandler(
            Func<ArtifactCollection> artifactsGetter, IProjectManagerService service,
            ITextView view, ITextBuffer buffer, ICompletionBroker completion)
        {
            _artifactsGetter = artifactsGetter;
            _service = service;
            _view = view;
            _buffer = buffer;
            _completion = completion;

            // Negative caret offsets pull the caret back into the inserted parameters. For
            // example, "import" has 12 parameter characters and offset -13. Inserted whole at p,
            // the caret ends at p + 1 + 12 + 2 - 13 = p + 2, which is between the two quotes.
            _constructs = new Dictionary<string, Construct>(new CosntructComparer())
            {
                {"verbatim", new Construct("verbatim", String.Empty, "endverbatim", 0)},
                {"import", new Construct("import", " '' as alias", null, -13)},
                {"include", new Construct("include", " '' ", null, -4)},
                {"set", new Construct("set", " variable =  ", null, -3)},
                {"with", new Construct("with", String.Empty, "endwith", 0)},
                {"filter", new Construct("filter", "  ", "endfilter", -3)},
                {"autoescape", new Construct("autoescape", " ''", "endautoescape", -3)},
                {"spaceless", new Construct("spaceless", String.Empty, "endspaceless", 0)},
                {"embed", new Construct("embed", "  ", "endembed", -3)},
                {"if", new Construct("if", "  ", "endif", -3)},
                {"else", new Construct("else", String.Empty, null, 0)},
                {"for", new Construct("for", " i in  ", "endfor", -3)}
            };

            // Prepares the provider's tables for this buffer up front; GoToDef and F1Help call
            // EnsureTables again before they resolve nodes.
            TwigAstProvider.GetProvider(_buffer).EnsureTables(_service, _view);
        }

        // ============= EVENT OPERATIONS =============

        /// <summary>
        /// Returns caret position.
        /// </summary>
        private int GetCaretPos()
        {
            // Maps the caret through the view's buffer graph to the buffer of content type "Twig
            // Templates", taking the predecessor side at a boundary, and returns the offset there.
            return this._view.Caret.Position.Point.GetPoint(b => b.ContentType.IsOfType("Twig Templates"), PositionAffinity.Predecessor).Value.Position;
        }

        /// <summary>
        /// Sets caret to the specified position.
        /// </summary>
        /// <param name="position"></param>
        private void SetCaretPos(int position)
        {
            // The point is built on the view's current TextSnapshot, so the position must lie
            // within that snapshot's length.
            this._view.Caret.MoveTo(new SnapshotPoint(this._view.TextSnapshot, position));
        }

        /// <summary>
        /// <Options, Text Editor, Twig, AutoList Members />.
        /// </summary>
        private bool AutolistMembers
        {
            // Reads the Twig language's Auto List Members option on every call, so a changed
            // setting applies from the next keystroke.
            get { return EngineUtils.GetLanguagePreferences3(TwigConstants.LanguageGuid).fAutoListMembers != 0; }
        }

        /// <summary>
        /// Runs before the typed character reaches the buffer, because Invoke afterwards returns
        /// NotSupported and lets the editor insert it; position is the caret, and text[position -
        /// 1] is the character just before it.
        /// </summary>
        protected void HandleTypeChar(int position, char ch)
        {
            // get the token where the caret is placed
            EngineUtils.TryGetToken(_artifactsGetter.Invoke(), new SnapshotPoint(_buffer.CurrentSnapshot, position), false);
            string text = this._buffer.CurrentSnapshot.GetText();

            // turn on intellisense
            if (this.AutolistMembers && this._artifactsGetter.Invoke().Any(a => a.Contains(position)))
            {
                // A session opens only when none is active and a word is starting: the previous
                // character is not alphanumeric and the typed one is. Typing "f" after "{% "
                // starts completion; typing "f" after "i" does not.
                if ((this._completionSession == null || this._completionSession.IsDismissed))
                {
                    if (position > 0 && position <= text.Length)
                    {
                        if (!EngineUtils.IsAlphaNumeric(text[position - 1]) && EngineUtils.IsAlphaNumeric(ch))
                        {
                            int prevPos = position - 1;
                            if (prevPos >= 0 && prevPos < _buffer.CurrentSnapshot.Length)
                            {
                                // Positive tracking mode makes an insertion at this point, such as
                                // the character being typed, push the point forward with the text.
                                this._completionSession = this._completion.TriggerCompletion(
                                  this._view, 
                                  this._view.TextBuffer.CurrentSnapshot.CreateTrackingPoint(position, PointTrackingMode.Positive),
                                  false);
                            }
                        }
                    }
                }

                if ((this._completionSession != null && !this._completionSession.IsDismissed))
                {
                    // A non-alphanumeric character such as a space or "(" ends the word, so the
                    // open session is committed or dismissed before that character is inserted.
                    if (!EngineUtils.IsAlphaNumeric(ch))
                    {
                        this.CompleteWord();
                    }
                }
            }
        }

        /// <summary>
        /// Completes or dismisses current completion session. 
        /// </summary>
        private void CompleteWord()
        {
            if (this._completionSession == null)
            {
                return;
            }

            CompletionSet completionSet = this._completionSession.SelectedCompletionSet;
            if (completionSet == null)
            {
                return;
            }

            CompletionSelectionStatus status = completionSet.SelectionStatus;
            // With no selected item there is nothing to commit, so the session is closed instead.
            if (status == null || !status.IsSelected)
            {
                this._completionSession.Dismiss();
                return;
            }

            // The applicable span is read from its buffer's current snapshot, so it includes
            // characters typed since the session began.
            string text = completionSet.ApplicableTo.GetText(completionSet.ApplicableTo.TextBuffer.CurrentSnapshot);
            string insertText = status.Completion.InsertionText;
            // When the typed text already equals the chosen insertion text, a commit would change
            // nothing, so the session is only dismissed.
            if (text == insertText)
            {
                this._completionSession.Dismiss();
                return;
            }

            this._completionSession.Commit();
        }

        /// <summary>
        /// Resolves the token under the caret to a node by the token's text and position, then
        /// navigates to its definition; nothing happens when no token or no node is found.
        /// </summary>
        protected void GoToDef(int position)
        {
            TwigAstProvider provider = TwigAstProvider.GetProvider(this._buffer);
            TwigArtifactToken? token = EngineUtils.TryGetToken(this._artifactsGetter.Invoke(), new SnapshotPoint(_buffer.CurrentSnapshot, position), false);
            if (token != null)
            {
                // The token is a nullable struct, so it is unwrapped by a cast after the null
                // check.
                INode php_node = provider.GetNode(((TwigArtifactToken)token).Text, ((TwigArtifactToken)token).Position);

                if (php_node != null)
                {
                    provider.EnsureTables(this._service, this._view);
                    NavigationFactory.GoToDef(php_node);
                }
            }
        }

        /// <summary>
        /// Complets snippet by inserting it on the current position and by working with delimiters.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="construct"></param>
        /// <returns></returns>
        private bool InsertSnippet(int position, Construct construct)
        {
            string bufferContent = this._buffer.CurrentSnapshot.GetText();
            int prev = bufferContent.LastIndexOf("{%", position, StringComparison.Ordinal);
            // Together with block, this decides whether the caret sits in an open tag: the tag
            // counts as closed only when a "%}" follows before any later "{%".
            int next = bufferContent.IndexOf("{%", position, StringComparison.Ordinal);
            int block = bufferContent.IndexOf("%}", position, StringComparison.Ordinal);
            int anchor = block;

            using (ITextEdit edit = this._buffer.CreateEdit())
            {
                // Example: in "{% if" with nothing after, block is -1, so the full Complete text
                // goes in. In "{% if {% x %}" the first "%}" lies after the next "{%", so the
                // current tag is treated as open.
                if (block < 0 ||
                    (next >= 0 && block >= next))
                {
                    // No next block => we need to insert complete snippet (params + end)
                    edit.Insert(position, construct.Complete);
                    // The caret is then measured from the insertion point plus the space before
                    // the inserted "%}", not from a "%}" that may not exist.
                    anchor = position + 1;
                }
                else if (bufferContent.Substring(position, block - position).All(EngineUtils.IsWhitespace))
                {
                    // white space => insert without closing delimiter
                    edit.Insert(position, construct.Params);
                    // Both inserts use offsets of the snapshot the edit was created from, so block
                    // + 2 still points just past the original "%}" even though parameters are
                    // inserted earlier. In "{% if %}" with the caret at 5, block is 6: "  " goes
                    // in at 5 and "{% endif %}" at 8, giving "{% if   %}{% endif %}". The caret
                    // then ends at 6 + 2 + 2 - 3 = 7, right after the two added spaces.
                    edit.Insert(block + "%}".Length, construct.End);
                }
                else
                {
                    // insert everything before end delimiter
                    edit.Insert(block + "%}".Length, construct.End);
                    // Params are not inserted, so the caret lands just past the existing "%}".
                    anchor = block - construct.Params.Length - construct.CaretOffset;
                }

                // Apply commits all inserts as one change; CurrentSnapshot reflects them only
                // after this call.
                edit.Apply();
            }

            bufferContent = this._buffer.CurrentSnapshot.GetText(position, this._buffer.CurrentSnapshot.Length - position);
            // Example: "if" inserted at 10 gives 11 + 2 + 2 - 3 = 12, just past the two parameter
            // spaces after "if".
            int caret = anchor + construct.Params.Length + "%}".Length + construct.CaretOffset;
            // A result outside the new snapshot leaves the caret where the editor put it; the
            // insertion is still reported as done.
            if (caret >= 0 && caret <= _buffer.CurrentSnapshot.Length)
            {
                this.SetCaretPos(caret);
            }

            return true;
        }

        /// <summary>
        /// Takes the word just before the caret: the text after the last space, tab, line break or
        /// "%" is trimmed of those characters and looked up ignoring case, so "{%for" and "{% for"
        /// both give "for". Returns false for words not in the table, so Tab keeps its normal
        /// behavior.
        /// </summary>
        private bool InsertSnippet(int position)
        {
            string text = this._buffer.CurrentSnapshot.GetText(new Span(0, position));

            int index = text.LastIndexOfAny(TwigCommandHandler._whitespace);
            string keyword = this._buffer.CurrentSnapshot.GetText(new Span(0, position)).Substring(index).Trim(TwigCommandHandler._whitespace);

            Construct construct;
            if (!String.IsNullOrEmpty(keyword) && _constructs.TryGetValue(keyword, out construct))
            {
                this.InsertSnippet(position, construct);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Demands the FullTrust permission set from callers under code access security before a
        /// process can be started.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private static void OpenF1HelpUrl(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                Telemetry.TrackEvent("TwigF1Help", new Dictionary<string, string>
                {
                    { "Url", url }
                });
                try {
                    // Process.Start hands the URL to the shell, which opens it with its default
                    // handler. A failure is logged through GuardedOperations and shown to the user
                    // with the URL and the error text.
                    Process.Start(url);
                }
                catch (Exception ex) {
                    GuardedOperations.Singleton.HandleException("TwigLanguage", ex);
                    MessageBox.Show(
                        String.Format(TwigResources.UrlCouldNotBeOpened, url, ex.Message),
                        "Microsoft Visual Studio", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            // Reached for a null or empty URL: the event is tracked under a separate name and the
            // user is told that no help is available.
            Telemetry.TrackEvent("TwigF1Help Not Found");
            MessageBox.Show(TwigResources.TwigHelpNotAvailable, "Microsoft Visual Studio",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Refreshes the tables before the lookup. Help opens only for nodes implementing
        /// INodeWithHelp, so a missing token or a node without help produces no message.
        /// </summary>
        protected void F1Help(int position)
        {
            TwigAstProvider provider = TwigAstProvider.GetProvider(_buffer);
            TwigArtifactToken? token = EngineUtils.TryGetToken(this._artifactsGetter.Invoke(), new SnapshotPoint(_buffer.CurrentSnapshot, position), false);

            provider.EnsureTables(this._service, this._view);
            if (token != null)
            {
                INode php_node = provider.GetNode(((TwigArtifactToken)token).Text, ((TwigArtifactToken)token).Position);

                if (php_node != null && php_node is INodeWithHelp)
                {
                    TwigCommandHandler.OpenF1HelpUrl(((INodeWithHelp)php_node).F1HelpUrl);
                }
            }
        }
        // ================= ICommandTarget ==============

        public CommandResult Invoke(Guid group, int id, object inputArg, ref object outputArg)
        {
            // The caret is read once and captured by each handler lambda, so every action uses the
            // position at the time of the command.
            int position = this.GetCaretPos();

            ArtifactCollection artifacts = _artifactsGetter.Invoke();
            int index = artifacts.GetItemContainingUsingInclusion(position, true);

            TwigArtifact artifact = index >= 0 ? artifacts[index] as TwigArtifact : null;
            // ContainsInclusive also counts a caret on the end boundary of the inner range, so a
            // caret right after the last character of the Twig content still gets Twig handling.
            if (artifact != null && artifact.IsRangeValid && artifact.InnerRange.ContainsInclusive(position))
            {
                if (VSConstants.VSStd2K == group)
                {
                    VSConstants.VSStd2KCmdID commId = (VSConstants.VSStd2KCmdID)id;

                    switch (commId)
                    {
                        case VSConstants.VSStd2KCmdID.TYPECHAR:
                            // The input argument carries the typed character as a boxed ushort,
                            // hence the two casts.
                            GuardedOperations.Call(this, () => HandleTypeChar(position, (char)(ushort)inputArg));
                            // don't eat comletion characters. our completion source and filter handle it.
                            return CommandResult.NotSupported;

                        // handling of tab and return
                        case VSConstants.VSStd2KCmdID.TAB:
                            // An open session takes Tab first, so Tab commits the selection rather
                            // than expanding a snippet.
                            if ((this._completionSession != null && !this._completionSession.IsDismissed))
                            {
                                GuardedOperations.Call(this, () => this.CompleteWord());
                                return CommandResult.Executed;
                            }

                            // Tab is consumed only when a snippet was inserted; otherwise the
                            // break leads to NotSupported and the editor handles Tab itself.
                            if (GuardedOperations.Call(this, () => this.InsertSnippet(position), false))
                            {
                                return CommandResult.Executed;
                            }
                            break;

                        case VSConstants.VSStd2KCmdID.RETURN:
                            // Enter is consumed only while a session is open; otherwise it reaches
                            // the editor as a normal line break.
                            if ((this._completionSession != null && !this._completionSession.IsDismissed))
                            {
                                GuardedOperations.Call
                                (
                                    this,
                                    () => this.CompleteWord()
                                );
                                return CommandResult.Executed;
                            }
                            break;
                    }
                }
                if (VSConstants.GUID_VSStandardCommandSet97 == group)
                {
                    VSConstants.VSStd97CmdID commId = (VSConstants.VSStd97CmdID)id;

                    switch (commId)
                    {
                        // F1 and Go To Definition are reported as executed inside Twig content
                        // even when no node or help URL is found.
                        case VSConstants.VSStd97CmdID.F1Help:
                            GuardedOperations.Call
                            (
                                this,
                                () => this.F1Help(position)
                            );
                            return CommandResult.Executed;

                        case VSConstants.VSStd97CmdID.GotoDefn:
                            GuardedOperations.Call
                            (
                                this,
                                () => this.GoToDef(position)
                            );
                            return CommandResult.Executed;
                    }
                }
            }

            // Commands outside a Twig inner range, and any commands not handled above, are
            // returned to the editor's default handling.
            return CommandResult.NotSupported;
        }

        /// <summary>
        /// Nothing.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="group"></param>
        /// <param name="id"></param>
        /// <param name="inputArg"></param>
        /// <param name="outputArg"></param>
        public void PostProcessInvoke(CommandResult result, Guid group, int id, object inputArg, ref object outputArg)
        { }

        /// <summary>
        /// Returns status of the command.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public CommandStatus Status(Guid group, int id)
        {
            // Reports the five handled commands as enabled wherever the caret is; Invoke decides
            // later whether to act.
            if (VSConstants.VSStd2K == group)
            {
                VSConstants.VSStd2KCmdID commId = (VSConstants.VSStd2KCmdID)id;

                switch (commId)
                {
                    case VSConstants.VSStd2KCmdID.TYPECHAR:
                    case VSConstants.VSStd2KCmdID.RETURN:
                    case VSConstants.VSStd2KCmdID.TAB:
                        return CommandStatus.SupportedAndEnabled;
                }
            }

            if (VSConstants.GUID_VSStandardCommandSet97 == group)
            {
                VSConstants.VSStd97CmdID commId = (VSConstants.VSStd97CmdID)id;

                switch (commId)
                {
                    case VSConstants.VSStd97CmdID.F1Help:
                    case VSConstants.VSStd97CmdID.GotoDefn:
                        return CommandStatus.SupportedAndEnabled;
                }
            }

            return CommandStatus.NotSupported;
        }
    }
}
