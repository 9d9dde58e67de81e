/*
 * Intercepts editor commands for PHP and htmlx views by inserting itself into the view's command
 * filter chain. Exec calls PreExec first; a result of S_OK means the command was consumed,
 * otherwise it goes to the next filter and PostExec then reacts to typing, Return, completion,
 * signature help and moved lines. QueryStatus reports chosen commands as supported and enabled and
 * defers all others. The handler keeps the last completion session and a lazily fetched compose
 * lens session across commands. Paste runs through the next filter directly, after which the
 * pasted range can be reformatted. Initialize also creates formatting, outlining and comment
 * commands, adding html-only ones for htmlx content.
 */
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.CodeSnippets;
using PHP.VisualStudio.Language.Editor.Braces;
using PHP.VisualStudio.Language.Editor.ComposeLens;
using PHP.VisualStudio.Language.Editor.Formatter;
using PHP.VisualStudio.Language.HtmlEditor;
using PHP.VisualStudio.Language.IntelliSense;
using PHP.VisualStudio.Language.Refactoring;
using PHP.VisualStudio.Language.Resources;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PHP.VisualStudio.Language.Editor.Commands
{
    /// <summary>
    /// Handler for commands such as IntelliSense, Indent, Format, etc. that come from the Editor.
    /// </summary>
    public class CommandHandler : IOleCommandTarget
    {
        /// <summary>
        /// The target that was next in the chain when this filter was added; it receives every
        /// command PreExec does not consume.
        /// </summary>
        readonly IOleCommandTarget _next;
        readonly ITextView _view;
        readonly ISignatureHelpBroker _signatureHelpBroker;
        readonly ICompletionBroker _completionBroker;
        readonly ExpansionClient _expansion;
        /// <summary>
        /// Last session started by this handler; it may already be dismissed, so callers check
        /// IsDismissed before relying on it.
        /// </summary>
        ICompletionSession _completionSession;
        IComposeLensSession _composeSession;

        /// <summary>
        /// Fetched on first use and cached; a null result is stored as null, so the provider is
        /// asked again on the next call.
        /// </summary>
        IComposeLensSession GetComposeSession()
        {
            return _composeSession ?? (_composeSession = ComposeLensSessionProvider.GetSessionInternal(_view));
        }

        /// <summary>
        /// Initialize command handlers.
        /// </summary>
        public static void Initialize(IVsTextView textview, IVsWindowFrame frame, ISignatureHelpBroker signatureHelpBroker, ICompletionBroker completionBroker)
        {
            ExceptionUtils.ThrowIfNull(textview);
            ExceptionUtils.ThrowIfNull(signatureHelpBroker);
            ExceptionUtils.ThrowIfNull(completionBroker);

            // Needed only to test the content type below.
            var iTextView = textview.ToITextView();

            // Create the editor command handler and add it to the view's filter chain
            new CommandHandler(textview, signatureHelpBroker, completionBroker);
            new FormattingCommand(textview, frame);      // Reformat Code / Reformat selection
            new OutliningCommand(textview, frame);      // Expand/Collapse region
            // create html specific commands
            if (iTextView.TextDataModel.ContentType.IsOfType("htmlx"))
            {
                // htmlx views get the frame-aware comment command and the unminify command; other
                // content types get the plain comment command.
                new CommentCommand(textview, frame);             // Comment selection
                new UnminifyCommand(textview, frame);
            }
            else
            {
                // php and others
                new CommentCommand(textview);
            }
        }

        /// <summary>
        /// AddCommandFilter makes the view send commands here first and returns the previous target
        /// in _next; ThrowOnFailure throws if adding fails.
        /// </summary>
        private CommandHandler(IVsTextView textview, ISignatureHelpBroker signatureHelpBroker, ICompletionBroker completionBroker)
        {
            _signatureHelpBroker = signatureHelpBroker;
            _completionBroker = completionBroker;
            _view = textview.ToITextView();
            _expansion = ExpansionClient.GetExpansionClient(_view);

            ErrorHandler.ThrowOnFailure(textview.AddCommandFilter(this, out _next));


            if (_view.TextDataModel.ContentType.IsOfType("htmlx"))
            {
                OpenDisabledFormatOnPasteScope();
            }
        }

        #region Pre/PostExecute

        /// <summary>
        /// Order: compose lens keys, then the completion source, then snippet expansion, then this
        /// handler's own commands. S_OK means consumed; E_NOTIMPL lets Exec forward the command.
        /// </summary>
        protected virtual int PreExec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Compose
            if (HandleComposeLensSession(GetComposeSession(), ref pguidCmdGroup, nCmdID))
            {
                return VSConstants.S_OK;
            }

            // The completion source may consume keys while its session is open.
            if (PhpCompletionSource.HandlePreExec(_completionSession, ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut))
            {
                return VSConstants.S_OK;
            }

            if (pguidCmdGroup == VSConstants.VSStd2K)
            {
                // Snippet expansion sees each VSStd2K command before the cases below.
                if (_expansion.HandlePreExec((VSConstants.VSStd2KCmdID)nCmdID))
                {
                    return VSConstants.S_OK;
                }

                switch ((VSConstants.VSStd2KCmdID)nCmdID)
                {
                    case VSConstants.VSStd2KCmdID.GOTOBRACE:
                    case VSConstants.VSStd2KCmdID.GOTOBRACE_EXT:
                        // The bool tells GotoBrace whether the extending variant was invoked.
                        GotoBrace.HandleGotoBrace(_view, nCmdID == (uint)VSConstants.VSStd2KCmdID.GOTOBRACE_EXT);
                        return VSConstants.S_OK;

                    case VSConstants.VSStd2KCmdID.PASTE:
                        // Paste runs the next filter itself, so S_OK is returned to stop Exec from
                        // running the paste a second time.
                        Paste(ref pguidCmdGroup, nCmdID);
                        return VSConstants.S_OK;

                    case VSConstants.VSStd2KCmdID.RENAME:
                        IdeHelper.DoRename(_view);  // refactoring tools don't work for PHP, supply our own implementation to display rename dialog
                        return VSConstants.S_OK;
                }
            }
            else if (pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97)
            {
                switch ((VSConstants.VSStd97CmdID)nCmdID)
                {
                    case VSConstants.VSStd97CmdID.GotoDefn:     // F12
                        // When GoTo cannot resolve the target, E_NOTIMPL passes F12 on to the next
                        // filter.
                        if (!GoToHandler.HandleGoTo(_view))
                        {
                            return VSConstants.E_NOTIMPL;
                        }
                        return VSConstants.S_OK;

                    case VSConstants.VSStd97CmdID.FindReferences:   // Shift+F12
                        IdeHelper.HandleFindReferences(_view);
                        return VSConstants.S_OK;

                    case VSConstants.VSStd97CmdID.F1Help:       // F1
                        if (!F1Handler.HandleF1Help(_view))
                        {
                            return VSConstants.E_NOTIMPL;
                        }
                        return VSConstants.S_OK;

                    case VSConstants.VSStd97CmdID.Paste:        // Ctrl+V
                        Paste(ref pguidCmdGroup, nCmdID);
                        return VSConstants.S_OK;
                }
            }

            // Unhandled commands return E_NOTIMPL, which Exec treats as a signal to forward.
            return VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// Runs only after the next filter has executed the command, so a typed character or Return
        /// is already in the buffer.
        /// </summary>
        protected virtual void PostExec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (pguidCmdGroup == VSConstants.VSStd2K)
            {
                switch ((VSConstants.VSStd2KCmdID)nCmdID)
                {
                    case VSConstants.VSStd2KCmdID.TYPECHAR:
                        // pvaIn holds a VARIANT with the typed character code, read as a ushort
                        // and cast to char.
                        GuardedOperations.Call(this, () => HandleTypeChar((char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn)));
                        break;
                    case VSConstants.VSStd2KCmdID.BACKSPACE:
                    case VSConstants.VSStd2KCmdID.DELETEWORDLEFT:
                        // Backspace and delete-word-left reach the compose session as the '\b'
                        // character.
                        GuardedOperations.Call(this, () => GetComposeSession()?.HandleTypeChar('\b'));
                        break;
                    case VSConstants.VSStd2KCmdID.RETURN:
                        GuardedOperations.Call(this, this.HandleReturnCommand);
                        break;
                    case VSConstants.VSStd2KCmdID.PARAMINFO:
                        PhpSignatureHelpSource.HandleParamInfoCommand(_view, _signatureHelpBroker);
                        break;
                    case VSConstants.VSStd2KCmdID.COMPLETEWORD:
                    case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST:
                        GuardedOperations.Call(this, () => CompleteWord((VSConstants.VSStd2KCmdID)nCmdID));
                        break;
                }
            }
            else if (pguidCmdGroup == VSConstants.VsStd12)
            {
                switch ((VSConstants.VSStd12CmdID)nCmdID)
                {
                    case VSConstants.VSStd12CmdID.MoveSelLinesUp:
                    case VSConstants.VSStd12CmdID.MoveSelLinesDown:
                        if (OptionsService.GetOptions().FormatterOptions.AutomaticFormatMovedLine)
                        {
                            // After lines are moved, the selection that now covers them is
                            // reformatted when the option is on.
                            FormatSpan(_view.Selection.StreamSelectionSpan.SnapshotSpan);
                        }
                        break;
                }
            }
        }

        #endregion Pre/PostExecute

        #region Internal handlers for various commands

        /// <summary>
        /// Order: the type handler first, then signature help for '(', ',' and ')', then a new
        /// completion session only when none is live, then the compose session.
        /// </summary>
        protected virtual void HandleTypeChar(char ch)
        {
            using (TrackHelpers.TrackDuration("HandleTypeChar"))
            {
                TypeHandler.HandleTypeCharCommand(_view, ch);
                switch (ch)
                {
                    case '(':
                    case ',':
                    case ')':
                        PhpSignatureHelpSource.HandleTypeChar(_view, _signatureHelpBroker, ch);
                        break;
                }

                // Prevents a second completion session while one is still open.
                if (_completionSession == null || _completionSession.IsDismissed)
                {
                    // hasstarted is false, so OnCompletionSession calls Start on the returned
                    // session.
                    OnCompletionSession(PhpCompletionSource.HandleTypeChar(_view, _completionBroker, ch), hasstarted: false);
                }

                GetComposeSession()?.HandleTypeChar(ch);
            }
        }

        protected void HandleReturnCommand()
        {
            TypeHandler.HandleReturnCommand(_view);
            GetComposeSession()?.HandleTypeChar('\n');
        }

        #endregion Internal handlers for various commands

        #region Formatting

        private void FormatSpan(SnapshotSpan span)
        {
            FormatSpanInternal(span);
        }

        /// <summary>
        /// Uses the first PHP buffer in the view's buffer graph and returns without change when
        /// there is none or no formatter for it.
        /// </summary>
        private void FormatSpanInternal(SnapshotSpan span)
        {
            var phpBuffer = _view.BufferGraph.GetTextBuffers(ClassifyUtils.IsPhpBuffer).FirstOrDefault();
            if (phpBuffer == null)
            {
                return;
            }

            var formatter = PhpFormatterProvider.GetFormatter(_view, phpBuffer);
            if (formatter == null)
            {
                return;
            }

            // span -> php buffer span
            var start = ClassifyUtils.MapSourcePosition(_view, span.Start, phpBuffer);
            var end = ClassifyUtils.MapSourcePosition(_view, span.End, phpBuffer);

            // A reversed mapping is skipped, since Span.FromBounds throws when the end lies before
            // the start.
            if (start <= end)   // maybe unnecessary
            {
                formatter.FormatPhp(Microsoft.VisualStudio.Text.Span.FromBounds(start, end), false);
            }
        }

        #endregion Formatting

        #region IOleCommandTarget

        /// <summary>
        /// If PreExec returns anything but S_OK, the next filter executes the command and PostExec
        /// runs whatever that filter returned; the next filter's result is what the caller gets.
        /// </summary>
        int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            var result = PreExec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            if (result != VSConstants.S_OK)
            {
                //  Base editor's handling of command
                result = _next.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
                PostExec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            }
            return result;
        }

        /// <summary>
        /// Only prgCmds[0] is examined; every other command goes to the next filter's QueryStatus.
        /// </summary>
        int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            // enable refactoring commands for our Intellisense implementation
            if (pguidCmdGroup == VSConstants.VSStd2K)
            {
                switch ((VSConstants.VSStd2KCmdID)prgCmds[0].cmdID)
                {
                    case VSConstants.VSStd2KCmdID.RENAME:
                        // Rename is always enabled so the shortcut reaches PreExec, which opens
                        // this handler's own rename dialog.
                        prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                        return VSConstants.S_OK;

                    default:
                        // These commands are handled in PreExec or PostExec, so they are enabled
                        // even if the next filter would not report them.
                        switch ((VSConstants.VSStd2KCmdID)prgCmds[0].cmdID)
                        {
                            case VSConstants.VSStd2KCmdID.GOTOBRACE:
                            case VSConstants.VSStd2KCmdID.GOTOBRACE_EXT:
                            case VSConstants.VSStd2KCmdID.PARAMINFO:
                            case VSConstants.VSStd2KCmdID.COMPLETEWORD:
                            case VSConstants.VSStd2KCmdID.SHOWMEMBERLIST:
                            case VSConstants.VSStd2KCmdID.INSERTSNIPPET:
                            case VSConstants.VSStd2KCmdID.SURROUNDWITH:
                                prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                                return VSConstants.S_OK;
                        }
                        break;
                }
            }
            else if (pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97)
            {
                switch ((VSConstants.VSStd97CmdID)prgCmds[0].cmdID)
                {
                    case VSConstants.VSStd97CmdID.GotoDefn:     // F12
                    case VSConstants.VSStd97CmdID.F1Help:       // F1
                    case VSConstants.VSStd97CmdID.FindReferences:   // Shift+F12
                        prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                        return VSConstants.S_OK;
                }
            }

            // Everything not listed above keeps the status the rest of the chain reports.
            return _next.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        #endregion IOleCommandTarget

        #region Complete Word, Intellisense

        /// <summary>
        /// All open sessions are dismissed first; the command then stops unless the license check
        /// for KnownPhpFeatures.CodeFormatting passes.
        /// </summary>
        void CompleteWord(VSConstants.VSStd2KCmdID cmd)
        {
            _completionBroker.DismissAllSessions(_view);

            if (!PhpLanguage.IsPackageLicensed(KnownPhpFeatures.CodeFormatting, quiet: false))
            {
                return;
            }

            // TriggerCompletion returns an already started session, so hasstarted is true and
            // Start is not called again.
            OnCompletionSession(_completionBroker.TriggerCompletion(_view), hasstarted: true);
            if (cmd == VSConstants.VSStd2KCmdID.COMPLETEWORD)
            {
                // Only COMPLETEWORD passes the session on; SHOWMEMBERLIST just shows the list.
                PhpCompletionSource.HandleCompleteWord(_completionSession);
            }
        }

        /// <summary>
        /// The session is stored even when null, which clears the field.
        /// </summary>
        private void OnCompletionSession(ICompletionSession session, bool hasstarted)
        {
            _completionSession = session;
            if (session != null && !hasstarted)
            {
                session.Start();
            }
        }

        #endregion Complete Word, Intellisense

        #region ComposeLens Handling

        /// <summary>
        /// Acts only on an active session. Tab commits and, on success, dismisses an open
        /// completion session and consumes the key; a failed commit lets Tab fall through. Escape
        /// always dismisses and is consumed. Any other command returns false.
        /// </summary>
        private bool HandleComposeLensSession(IComposeLensSession session, ref Guid pguidCmdGroup, uint nCmdID)
        {
            if (session != null && session.IsActive)
            {
                if (nCmdID == (uint)VSConstants.VSStd2KCmdID.TAB && pguidCmdGroup == VSConstants.VSStd2K)
                {
                    if (session.Commit())
                    {
                        if (_completionSession != null && _completionSession.IsStarted && !_completionSession.IsDismissed)
                        {
                            _completionSession?.Dismiss();
                        }
                        return true;
                    }
                }
                else if (nCmdID == (uint)VSConstants.VSStd97CmdID.Escape && pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97)
                {
                    session.Dismiss();
                    return true;
                }
            }
            return false;
        }

        #endregion ComposeLens Handling

        #region Paste handling

        /// <summary>
        /// Returns null when no provider is exported; SingleOrDefault throws if more than one is.
        /// </summary>
        IDisposable OpenDisabledFormatOnPasteScope()
        {
            return Services.ComponentModel.GetExtensions<IHtmlxSuspendFormatOnPasteProvider>().SingleOrDefault()?.CreateSuspendLock();
        }

        /// <summary>
        /// The snapshot is taken before the paste so AfterPaste can find what changed. The paste is
        /// sent to the next filter with null arguments while htmlx format-on-paste is suspended; a
        /// null scope is allowed by using.
        /// </summary>
        private void Paste(ref Guid pguidCmdGroup, uint nCmdID)
        {
            var originalSnapshot = _view.TextDataModel.DataBuffer.CurrentSnapshot;

            using (OpenDisabledFormatOnPasteScope())
                if (ErrorHandler.Succeeded(_next.Exec(ref pguidCmdGroup, nCmdID, 0, IntPtr.Zero, IntPtr.Zero)))
                {
                    AfterPaste(originalSnapshot);
                }
        }

        /// <summary>
        /// Does nothing when the paste left the buffer unchanged.
        /// </summary>
        private void AfterPaste(ITextSnapshot originalsnapshot)
        {
            // Reformat only if there has been a change to the buffer.
            var newsnapshot = _view.TextDataModel.DataBuffer.CurrentSnapshot;

            if (originalsnapshot != newsnapshot)
            {
                // A snapshot version's Changes are the edits that produced the next version, that
                // is, the paste itself.
                var clipboardDataChanges = originalsnapshot.Version.Changes;

                // range of pasted text
                Span formatSpan = Span.FromBounds(clipboardDataChanges[0].NewSpan.Start, clipboardDataChanges[clipboardDataChanges.Count - 1].NewSpan.End);

                // map to latest snapshot
                var span = originalsnapshot.Version.Next.CreateTrackingSpan(formatSpan, SpanTrackingMode.EdgeInclusive).GetSpan(newsnapshot);

                DataObjectRendered(span);
            }
        }

        /// <summary>
        /// Runs only when AutomaticFormatOnPaste is on, inside an UndoAction labelled with the
        /// FormatSelection resource; an InvalidOperationException from formatting is swallowed, so
        /// the pasted text stays unformatted.
        /// </summary>
        private void DataObjectRendered(SnapshotSpan span)
        {
            if (OptionsService.GetOptions().FormatterOptions.AutomaticFormatOnPaste)
            {
                using (new UndoAction(_view, Resources.Resources.FormatSelection))
                {
                    try
                    {
                        FormatSpan(span);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }

        #endregion Paste handling
    }
}
