/*
 * Bridges a PHP text view to the Visual Studio snippet engine so snippets can be inserted,
 * navigated and formatted. One client is kept per view, and it holds the active expansion session.
 * Tab after a shortcut, the Insert Snippet and Surround With commands, and direct XML insertion
 * all start a session. HandlePreExec then routes Return, Tab, Shift+Tab and Escape to that session
 * until EndExpansion clears it. The engine calls back into FormatSpan and GetExpansionFunction
 * while a snippet is being inserted.
 */
using System;
using System.Linq;

using Renvilia.VisualStudio;
using static PHP.VisualStudio.Language.EditorParts;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Editor.Formatter;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.Resources;
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Syntax;
using Renvilia.VisualStudio.Features;

namespace PHP.VisualStudio.Language.CodeSnippets {
#nullable enable
    /// <summary>
    /// Implements the engine's client callbacks; the class keeps its own session state and shares
    /// the expansion manager across all instances.
    /// </summary>
    internal sealed class ExpansionClient : IVsExpansionClient {
        private readonly ITextView _view;
        private IVsTextView? _viewadapter;
        /// <summary>
        /// The active snippet session, or null when no snippet is being edited; IsEditingExpansion
        /// and every command routed to the session depend on it.
        /// </summary>
        private IVsExpansionSession? _session;
        /// <summary>
        /// Shared by all clients and filled lazily by ExpansionManager.
        /// </summary>
        private static IVsExpansionManager? _expansionManager;
        /// <summary>
        /// Set by EndExpansion when it runs before an insertion call has stored its session, so the
        /// caller can throw away the session it then receives.
        /// </summary>
        private bool _earlyEndHappened;

        /// <summary>
        /// Fetched on first use and then cached; the null-forgiving operator assumes the view
        /// always has an adapter.
        /// </summary>
        private IVsTextView TextViewAdapter {
            get {
                if (_viewadapter is null)
                    _viewadapter = _view.GetViewAdapter()!;
                return _viewadapter;
            }
        }

        /// <summary>
        /// The language identifier passed to the snippet engine and used to look up this language's
        /// snippets.
        /// </summary>
        public Guid LanguageGuid {
            get { return new Guid("16b0638d-251a-4705-98d2-5251112c4139"); }
        }

        /// <summary>
        /// Because of ??=, a null result is not cached and the service lookup is tried again on the
        /// next access.
        /// </summary>
        public static IVsExpansionManager? ExpansionManager {
            get { return _expansionManager ??= GetExpansionManager(ServiceProvider.GlobalProvider); }
        }

        private static IVsExpansionManager? GetExpansionManager(IServiceProvider? serviceProvider) {
            IVsExpansionManager? manager = null;
            if (serviceProvider is not null) {
                IVsTextManager2? textManager = (IVsTextManager2?)serviceProvider.GetService(typeof(SVsTextManager));
                // A failing HRESULT from GetExpansionManager discards whatever came back through
                // the out parameter, so callers see either a usable manager or null.
                if (textManager is not null && textManager.GetExpansionManager(out manager) != VSConstants.S_OK)
                    manager = null;
            }

            return manager;
        }

        private ExpansionClient(ITextView view) {
            ExceptionUtils.ThrowIfNull(view);
            _view = view;
        }

        /// <summary>
        /// The view's property bag makes this a per-view singleton, so repeated calls for the same
        /// view share one session field.
        /// </summary>
        public static ExpansionClient GetExpansionClient(ITextView view) {
            ExceptionUtils.ThrowIfNull(view);
            return view.Properties.GetOrCreateSingletonProperty(() => new ExpansionClient(view));
        }

        public bool IsEditingExpansion {
            get { return _session != null; }
        }

        /// <summary>
        /// True only when the adapter supports IVsTextViewEx and reports an open completion window.
        /// </summary>
        private bool IsCompletorActiveLegacy(IVsTextView? view) {
            return (view is IVsTextViewEx textView && textView.IsCompletorWindowActive() == VSConstants.S_OK);
        }

        /// <summary>
        /// Insert Snippet offers both snippet types, while Surround With offers only SurroundsWith
        /// snippets.
        /// </summary>
        private static string[] ALL_STANDARD_SNIPPET_TYPES { get; } = new string[] { "Expansion", "SurroundsWith" };
        private static string[] SURROUND_WITH_SNIPPET_TYPES { get; } = new string[] { "SurroundsWith" };

        private static string INSERT_SNIPPET_PROMPT_TEXT { get; } = Resources.Resources.InsertSnippet;
        private static string SURROUND_WITH_PROMPT_TEXT { get; } = Resources.Resources.SurroundWith;

        /// <summary>
        /// The flag is true only if no session had been stored yet; either way the session is
        /// cleared, which ends edit mode.
        /// </summary>
        int IVsExpansionClient.EndExpansion() {
            _earlyEndHappened = null == _session;
            _session = null;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Rejects a missing or empty span array with E_FAIL before touching the buffer.
        /// </summary>
        int IVsExpansionClient.FormatSpan(IVsTextLines pBuffer, TextSpan[]? tss)
        {
            if (tss == null || tss.Length == 0) {
                return VSConstants.E_FAIL;
            }
            ITextBuffer textBuffer = Utils.ToITextBuffer(pBuffer);
            ITextSnapshot snapshot = textBuffer.CurrentSnapshot;

            // First, do the indentation.
            ITextSnapshot snapshotAfterIndenting;
            using (ITextEdit edit = textBuffer.CreateEdit()) {
                foreach (TextSpan ts in tss) {
                    // The column where we want to indent is the column of the beginning of the snippet
                    SnapshotPoint pos = snapshot.GetLineFromLineNumber(ts.iStartLine).Start + ts.iStartIndex;
                    int column = Editor.SmartIndent.PositionColumn(_view.Options, pos);
                    string indentationString = Editor.SmartIndent.IndentationString(_view.Options, column);

                    // Indent all but the first line
                    for (int i = ts.iStartLine + 1; i <= ts.iEndLine; i++) {
                        edit.Insert(snapshot.GetLineFromLineNumber(i).Start, indentationString);
                    }
                }
                // A failed edit is passed to the shared exception handler and formatting still
                // goes ahead.
                try {
                    edit.Apply();
                }
                catch (System.Exception e) {
                    ExceptionUtils.HandleException(e);
                }
                snapshotAfterIndenting = snapshot;
            }

            // Then, apply the code formatter
            ITextBuffer? phpBuffer = ClassifyUtils.GetPhpBuffer(_view);
            // The formatting pass runs only when the view has a PHP buffer and a formatter exists
            // for it; otherwise the method returns S_OK after indenting only.
            if (phpBuffer != null) {
                IPhpFormatter? formatter = PhpFormatterProvider.GetFormatter(_view, phpBuffer);
                if (formatter != null) {
                    foreach (TextSpan ts in tss) {
                        // Each snippet span is mapped down into the PHP buffer, which may give
                        // several pieces, and every piece is formatted on its own.
                        _view.BufferGraph.MapDownToBuffer(Utils.ToSnapshotSpan(snapshotAfterIndenting, ts),
                            SpanTrackingMode.EdgeExclusive,
                            phpBuffer)
                            .Select(s => s.Span)
                            .Foreach(span => formatter.FormatPhp(span, true));
                    }
                }
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// The engine asks for a function for each snippet function node; unknown names leave pFunc
        /// null but still return S_OK.
        /// </summary>
        int IVsExpansionClient.GetExpansionFunction(MSXML.IXMLDOMNode pxmlFunctionNode, string bstrFieldName, out IVsExpansionFunction? pFunc) {
            pFunc = null;

            // Text nodes correspond to function calls in the snippet
            if ( pxmlFunctionNode.nodeTypedValue is string functionName) {
                // Names are matched by prefix, so any arguments inside the parentheses are ignored
                // when picking the function class.
                if (functionName.StartsWith("AddIndex(")) {
                    pFunc = new IndexerExpansionFunction();
                } else if (functionName.StartsWith("ExceptionClassList(")) {
                    pFunc = new ExceptionClassListExpansionFunction(_view);
                }
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Every kind is accepted, so snippets are never filtered by kind here.
        /// </summary>
        int IVsExpansionClient.IsValidKind(IVsTextLines pBuffer, TextSpan[]? tss, string? bstrKind, out int pfIsValidKind) {
            pfIsValidKind = 1; // true;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Every snippet type is accepted in the same way.
        /// </summary>
        int IVsExpansionClient.IsValidType(IVsTextLines pBuffer, TextSpan[]? tss, string[]? rgTypes, int iCountTypes, out int pfIsValidType) {
            pfIsValidType = 1; // true;
            return VSConstants.S_OK;
        }

        int IVsExpansionClient.OnAfterInsertion(IVsExpansionSession pSession) {
            return VSConstants.S_OK;
        }

        int IVsExpansionClient.OnBeforeInsertion(IVsExpansionSession pSession) {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Called when a snippet is picked in the insertion UI; returns S_FALSE if the caret cannot
        /// be placed in the buffer or the buffer has no expansion adapter.
        /// </summary>
        int IVsExpansionClient.OnItemChosen(string pszTitle, string pszPath) {
            int result = VSConstants.S_FALSE;
            _earlyEndHappened = false;

            // Get the location to insert the snippet
            ITextBuffer textBuffer = _view.TextBuffer;
            // The caret is mapped into the top buffer, and the snippet goes into an empty span at
            // that line and column.
            var point = _view.Caret.Position.Point.GetPoint(textBuffer, PositionAffinity.Predecessor);
            TextSpan span = default;
            if (point.HasValue &&
                Utils.TryGetLineColFromPosition(textBuffer.CurrentSnapshot, point.Value, out span.iStartLine, out span.iStartIndex)) {
                span.iEndLine = span.iStartLine;
                span.iEndIndex = span.iStartIndex;
                if (textBuffer.GetBufferAdapter() is IVsExpansion expansion) {
                    // On return, the engine's session is stored so that later key commands reach
                    // it.
                    result = expansion.InsertNamedExpansion(pszTitle, pszPath, span, this, LanguageGuid, 1, out _session);
                    // The flag is checked immediately after the call so a session that has already
                    // ended is not kept as active.
                    if (_earlyEndHappened) {
                        // This means that EndExpansion was called synchronously while we were inside InsertNamedExpansion.
                        // In such a case we set the session to null (we don't wait until InsertNamedExpansion returns 
                        // because that would mean we don't clean the fields if an exception occurs).
                        _session = null;
                        _earlyEndHappened = false;
                    }
                }
            }
            return result;
        }

        int IVsExpansionClient.PositionCaretForEditing(IVsTextLines pBuffer, TextSpan[] ts) {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Checks whether the text right before the given position is a snippet shortcut.
        /// </summary>
        /// <param name="snapshot">The snapshot of the PHP buffer.</param>
        /// <param name="position">The caret position.</param>
        /// <param name="span">The span of the shortcut.</param>
        /// <returns>True if a shortcut was found.</returns>
        private static bool IsExpandableShortcut(ITextSnapshot snapshot, int position, out Span span) {
            // The token before the caret decides the shortcut, so position - 1 is looked up rather
            // than position itself.
            var tokens = TokensProvider.GetTokens(snapshot.TextBuffer);
            var token = tokens[tokens.FindTokenAt(position - 1)];

            // A keyword or identifier counts only when it ends exactly at the caret, so a caret in
            // the middle of a word is not a shortcut.
            if (token.Category == TokenCategory.Keyword || token.Category == TokenCategory.Identifier) {
                // the whole keyword or identifier ending at the caret
                if (token.Span.End == position) {
                    span = Utils.ToVsSpan(token.Span);
                    return true;
                }
            } else if (token.Category == TokenCategory.Comment) {
                // a shortcut starting with '#'
                string text = Utils.GetText(token, snapshot);
                // For a comment token "#foo bar" with the caret 4 characters past its start,
                // length is 4 and text[4] is a space, so the span covers "#foo".
                if (text.Length != 0 && text[0] == '#') {
                    int length = position - token.Span.Start;
                    // The caret must sit at the end of the comment or just before whitespace;
                    // otherwise it is inside a word and no shortcut is found.
                    if (text.Length == length || (text.Length > length && char.IsWhiteSpace(text[length]))) {
                        span = new Span(token.Span.Start, length);
                        return true;
                    }
                }
            } else if (token.Token == Tokens.T_DOC_COMMENT) {
                // a shortcut starting with '@' inside a doc comment
                string text = Utils.GetText(token, snapshot);
                // Offset is the caret's index inside the doc comment text and is checked the same
                // way as for the # case.
                int offset = position - token.Span.Start;
                if (text.Length == offset || (text.Length > offset && char.IsWhiteSpace(text[offset]))) {
                    for (int i = offset - 1; i >= 0; i--) {
                        if (text[i] == '@') {
                            span = new Span(token.Span.Start + i, offset - i);
                            return true;
                        }
                        // Whitespace, symbols or other punctuation before any '@' mean the word is
                        // not an @ shortcut, so the scan stops there.
                        if (char.IsWhiteSpace(text, i) || char.IsSymbol(text, i) || char.IsPunctuation(text, i)) {
                            break;
                        }
                    }
                }
            }

            span = default;
            return false;
        }

        /// <summary>
        /// Inserts the snippet whose shortcut is right before the caret.
        /// </summary>
        /// <returns>True if a snippet was inserted.</returns>
        private bool StartSnippetInsertion() {
            // The caret is mapped down to the buffer whose content type matches, since the
            // shortcut is detected on that buffer's tokens.
            var bufferPoint = _view.Caret.Position.Point.GetPoint(buffer => buffer.ContentType.IsOfType("Phalanger"), PositionAffinity.Predecessor);
            if (bufferPoint.HasValue) {
                var buffer = _view.TextBuffer;
                var snapshot = bufferPoint.Value.Snapshot;
                if (IsExpandableShortcut(snapshot, bufferPoint.Value.Position, out var span)) {
                    string shortcut = snapshot.GetText(span);
                    _earlyEndHappened = false;

                    // The shortcut must map to exactly one span in the top buffer; a shortcut
                    // split across projection boundaries is not expanded.
                    var mapping = _view.BufferGraph.MapUpToBuffer(new SnapshotSpan(snapshot, span), SpanTrackingMode.EdgeExclusive, buffer);
                    if (mapping.Count == 1) {
                        // Expansion needs three things: a buffer adapter, a snippet registered
                        // under this shortcut, and a licence check done without prompting.
                        if (buffer.GetBufferAdapter() is IVsExpansion expansion && SnippetsEnumerator.GetSnippets(LanguageGuid).TryGetExpansion(shortcut, out var snippetInfo)
                            && PhpLanguage.IsPackageLicensed(KnownPhpFeatures.CodeSnippets, quiet: true)) {
                            var tspan = Utils.ToVsTextSpan(buffer.CurrentSnapshot, mapping[0].Span);
                            // Passing the shortcut's span makes the engine replace the typed
                            // shortcut with the snippet body.
                            int result = expansion.InsertNamedExpansion(snippetInfo.title, snippetInfo.path, tspan, this, LanguageGuid, 1, out _session);
                            if (_earlyEndHappened) {
                                _earlyEndHappened = false;
                                _session = null;
                            }
                            TrackHelpers.TrackFeature(KnownPhpFeatures.CodeSnippets);
                            // True only on S_OK, so on any other result the Tab command goes on to
                            // the shell.
                            return (result == VSConstants.S_OK);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Inserts a given snippet XML node over a span; it ends any current session first so only
        /// one session is active at a time.
        /// </summary>
        public bool StartSnippetInsertion(SnapshotSpan span, MSXML.IXMLDOMNode snippetXmlNode) {
            if (IsEditingExpansion) {
                _session.EndCurrentExpansion(1);
            }

            _earlyEndHappened = false;

            ITextBuffer buffer = _view.TextBuffer;

            var mapping = _view.BufferGraph.MapUpToBuffer(span, SpanTrackingMode.EdgeExclusive, buffer);
            if (mapping.Count == 1) {
                if (buffer.GetBufferAdapter() is IVsExpansion expansion) {
                    TextSpan tspan = Utils.ToVsTextSpan(_view.TextBuffer.CurrentSnapshot, mapping[0].Span);

                    // Uses the same early-end handling as the shortcut path, so the session is
                    // kept only if it is still running.
                    int result = expansion.InsertSpecificExpansion(snippetXmlNode, tspan, this, LanguageGuid, null, out _session);
                    if (_earlyEndHappened) {
                        _earlyEndHappened = false;
                        _session = null;
                    }

                    TrackHelpers.TrackFeature(KnownPhpFeatures.CodeSnippets);

                    return (result == VSConstants.S_OK);
                }
            }

            return false;
        }

        /// <summary>
        /// Handles a command before it is passed to the shell.
        /// </summary>
        /// <param name="cmd">The command to be handled.</param>
        /// <returns>True if the command was handled</returns>
        public bool HandlePreExec(VSConstants.VSStd2KCmdID cmd) {
            // While a session is active, navigation keys are taken by the session and not passed
            // to the editor.
            if (IsEditingExpansion) {
                switch (cmd) {
                    case VSConstants.VSStd2KCmdID.RETURN:
                        // Return is left to the shell while a completion window is open, so the
                        // completion list still gets the key.
                        if (IsCompletorActiveLegacy(TextViewAdapter)) {
                            return false;
                        }
                        // Return and Cancel both end the session but pass different caret
                        // arguments, 0 here and 1 for Cancel.
                        _session.EndCurrentExpansion(0);
                        return true;
                    case VSConstants.VSStd2KCmdID.TAB:
                        _session.GoToNextExpansionField(1);
                        return true;
                    case VSConstants.VSStd2KCmdID.BACKTAB:
                        _session.GoToPreviousExpansionField();
                        return true;
                    case VSConstants.VSStd2KCmdID.CANCEL:
                        _session.EndCurrentExpansion(1);
                        return true;
                    default:
                        break;
                }
            } else {
                // Outside a session, Tab tries shortcut expansion and the two snippet commands
                // open the picker; all other commands fall through as unhandled.
                switch (cmd) {
                    case VSConstants.VSStd2KCmdID.TAB:
                        return StartSnippetInsertion();
                    case VSConstants.VSStd2KCmdID.INSERTSNIPPET:
                    case VSConstants.VSStd2KCmdID.SURROUNDWITH:
                        return InvokeInsertionUI(cmd);
                    default:
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the snippet picker only when both the manager and the view adapter are available.
        /// </summary>
        private bool InvokeInsertionUI(VSConstants.VSStd2KCmdID invokationCommand) {
            if ((ExpansionManager is not null) && (TextViewAdapter is not null)) {
                // Make sure we're not in edit mode.
                if (IsEditingExpansion) {
                    _session.EndCurrentExpansion(1);
                }

                // Stays null for commands other than the two snippet commands, which makes the
                // type count passed below 0.
                string[]? types = null;
                string promptText = string.Empty;

                if (invokationCommand == VSConstants.VSStd2KCmdID.INSERTSNIPPET) {
                    types = ALL_STANDARD_SNIPPET_TYPES;
                    promptText = INSERT_SNIPPET_PROMPT_TEXT;
                } else if (invokationCommand == VSConstants.VSStd2KCmdID.SURROUNDWITH) {
                    types = SURROUND_WITH_SNIPPET_TYPES;
                    promptText = SURROUND_WITH_PROMPT_TEXT;
                }

                // The prompt text is shown in the picker and ">" is passed as the completion
                // character; the return value reports only whether the UI call succeeded.
                return ErrorHandler.Succeeded(ExpansionManager.InvokeInsertionUI(TextViewAdapter, this, LanguageGuid, types, types?.Length ?? 0, 0, null, 0, 0, promptText, ">"));
            }
            return false;
        }
    }
#nullable disable
}
