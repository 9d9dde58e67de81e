using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.HtmlEditor;
using System;
using System.Reflection;

namespace PHP.VisualStudio.Language.ContainedLanguage
{
    /// <summary>
    /// Subclass of ContainedBaseCommand responsible for menu command(s).
    /// </summary>
    internal sealed class PasteCommand : ContainedBaseCommand
    {
        public PasteCommand(IVsTextView view)
            : base(view)
        {

        }

        #region ContainedBaseCommand Overrides

        /// <summary>
        /// Returns standard command set guid.
        /// </summary>
        protected override Guid CmdGroup
        {
            get { return VSConstants.CMDSETID.StandardCommandSet97_guid; }
        }

        /// <summary>
        /// Checks whether id of menu command is PASTE.
        /// </summary>
        /// <param name="cmdId">The id of menu command.</param>
        /// <returns>True if id equals to PASTE, false otherwise.</returns>
        protected override bool IsAcceptedCommand(uint cmdId)
        {
            // Exec is done on paste. Existing contents selected before paste is overwritten,
            // then PASTE is sent to Exec.
            return (cmdId == (uint)VSConstants.VSStd97CmdID.Paste);
        }

        /// <summary>
        /// Executes the paste while listening for the resulting buffer change.
        /// </summary>
        /// <param name="pguidCmdGroup">The GUID of command set.</param>
        /// <param name="nCmdID">The ID of command.</param>
        /// <param name="nCmdexecopt">The options for the command.</param>
        /// <param name="pvaIn">Pointer to a VARIANTARG structure containing input arguments.</param>
        /// <param name="pvaOut">Pointer to a VARIANTARG structure to receive command output.</param>
        /// <returns>VSConstants.S_OK if nothing goes wrong.</returns>
        protected override int ExecCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // We listen for an edit completion event:
            // http://msdn.microsoft.com/en-us/library/microsoft.visualstudio.text.textcontentchangedevents.aspx
            var buffer = TextBuffer;
            // The handler is attached only while the inner paste runs, so only buffer changes
            // caused by this paste trigger the update.
            try
            {
                if (buffer != null) { buffer.Changed += OnEditApplied; }
                return InnerExec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            }
            finally
            {
                // Detached in finally so that an exception from the paste does not leave a stale
                // handler on the buffer.
                if (buffer != null) { buffer.Changed -= OnEditApplied; }
            }

        }

        #endregion

        /// <summary>
        /// Returns null once the view has been closed or has no editor text view, and in that case
        /// the paste runs without listening.
        /// </summary>
        private ITextBuffer TextBuffer
        {
            get
            {
                var view = this.View;
                if (view == null) { return null; }

                var textView = view.ToITextView();
                if (textView == null) { return null; }

                return textView.TextBuffer;
            }
        }

        /// <summary>
        /// This function is called after edit is done by Visual Studio
        /// and updates contained language artifacts.
        /// </summary>
        private void OnEditApplied(object sender, TextContentChangedEventArgs e)
        {
            // Runs on every buffer change raised during the paste, so the PHP blocks are rebuilt
            // from the pasted text.
            PhpLanguageBlockManager.Update(View.ToITextView());
        }
    }
}
