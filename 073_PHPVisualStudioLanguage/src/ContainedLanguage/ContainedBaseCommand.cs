using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.HtmlEditor;

namespace PHP.VisualStudio.Language.ContainedLanguage
{
    /// <summary>
    /// Command filter that handles commands of one group and forwards all others to the next target
    /// in the chain.
    /// </summary>
    internal abstract class ContainedBaseCommand : IOleCommandTarget
    {
        private IVsTextView _view;
        private readonly IOleCommandTarget _nextCmd = null;

        protected const int OleCmdErrNotSupported = unchecked((int)0x80040100);

        protected abstract Guid CmdGroup { get; }

        protected abstract bool IsAcceptedCommand(uint cmdId);

        protected ContainedBaseCommand(IVsTextView view)
        {
            ExceptionUtils.ThrowIfNull(view);
            _view = view;
            // Inserting this filter into the view's chain also returns the previous target, which
            // becomes _nextCmd for forwarding.
            ErrorHandler.ThrowOnFailure(view.AddCommandFilter(this, out _nextCmd));
        }

        protected ContainedBaseCommand(IVsTextView view, IVsWindowFrame frame)
        {
            ExceptionUtils.ThrowIfNull(view);
            _view = view;
            if (frame != null)
            {
                object obj;

                // The existing view helper is kept as the next target before this instance
                // replaces it, so forwarding goes to whatever was registered before.
                if (ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, out obj)) && (obj != null))
                    _nextCmd = obj as IOleCommandTarget;

                ErrorHandler.ThrowOnFailure(frame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, this));
            }

            var textView = _view.ToITextView();
            if (textView != null)
            {
                // Clears the view when the text view closes, so Exec and QueryStatus stop handling
                // commands and only forward them.
                textView.Closed += OnTextViewClosed;
            }
        }

        public virtual void Close()
        {
            if (_view != null)
            {
                _view = null;
            }
        }

        private void OnTextViewClosed(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Executes command. Should be overriden if subclass supports any command within
        /// given group.
        /// </summary>
        /// <param name="pguidCmdGroup">The GUID of command set.</param>
        /// <param name="nCmdID">The ID of command.</param>
        /// <param name="nCmdexecopt">The options for the command.</param>
        /// <param name="pvaIn">Pointer to a VARIANTARG structure containing input arguments.</param>
        /// <param name="pvaOut">Pointer to a VARIANTARG structure to receive command output.</param>
        /// <returns>VSConstants.S_OK or VSConstants.S_FALSE in normal cases, some error code otherwise.</returns>
        protected virtual int ExecCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Executes inner command handler.
        /// </summary>
        /// <param name="pguidCmdGroup">The GUID of command set.</param>
        /// <param name="nCmdID">The ID of command.</param>
        /// <param name="nCmdexecopt">The options for the command.</param>
        /// <param name="pvaIn">Pointer to a VARIANTARG structure containing input arguments.</param>
        /// <param name="pvaOut">Pointer to a VARIANTARG structure to receive command output.</param>
        /// <returns>Returns the value returned by inner command handler, otherwise OLECMDERR_E_NOTSUPPORTED.</returns>
        protected int InnerExec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (_nextCmd != null)
            {
                return _nextCmd.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            }

            // With no next target, an unhandled command reports "not supported" instead of
            // success.
            return OleCmdErrNotSupported;
        }

        /// <summary>
        /// Returns commands status.
        /// </summary>
        /// <param name="cmdId">The ID of command, should be a member of CommandId enumeration.</param>
        /// <returns>Combination of OLECMDF flags, or E_FAIL in case subclass doesn't serve required cmdId</returns>
        protected virtual OLECMDF QueryCommandStatus(uint cmdId)
        {
            return unchecked((OLECMDF)VSConstants.E_FAIL);
        }

        protected IVsTextView View { get { return _view; } }

        protected UndoAction OpenCompoundAction(string description)
        {
            return new UndoAction(_view, description);
        }

        #region IOleCommandTarget Members

        int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if ((_view != null) && IsAcceptedCommand(nCmdID) && (pguidCmdGroup == CmdGroup))
            {
                // Only S_OK counts as handled; any other result from ExecCommand falls through to
                // the next target.
                if (ExecCommand(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut) == VSConstants.S_OK)
                {
                    return VSConstants.S_OK;
                }
            }

            return InnerExec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }

        int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            for (uint i = 0; i < cCmds; i++)
            {
                // E_FAIL is negative, so the check below treats it as "not handled here".
                OLECMDF cmdf = unchecked((OLECMDF)VSConstants.E_FAIL);

                if ((_view != null) && IsAcceptedCommand(prgCmds[i].cmdID) && (pguidCmdGroup == CmdGroup))
                {
                    cmdf = QueryCommandStatus(prgCmds[i].cmdID);
                }

                // A non-negative status is taken as a valid set of OLECMDF flags for this command.
                if ((int)cmdf >= 0)
                {
                    prgCmds[i].cmdf = (uint)cmdf;
                }
                else if (_nextCmd != null)
                {
                    // The first command this filter doesn't serve hands the whole array to the
                    // next target, which then answers for all cCmds, including ones already filled
                    // in.
                    return _nextCmd.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
                }
                else
                {
                    return OleCmdErrNotSupported;
                }
            }

            return VSConstants.S_OK;
        }

        #endregion
    }
}
