/*
 * Handles Format Selection and Format Document. Each run is wrapped in one undo unit. When the
 * buffer graph holds a PHP buffer, the PHP formatter reformats either the whole document or the
 * selection mapped into that buffer. Otherwise the command is sent back through the text view's
 * own command target so that other handlers can format it, with a flag set so this filter forwards
 * it instead of taking it again.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Editor.Formatter;
using System.Linq;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Classify;
using CultureInfo = System.Globalization.CultureInfo;
using Span = Microsoft.VisualStudio.Text.Span;
using Resources = PHP.VisualStudio.Language.Resources.Resources;

namespace PHP.VisualStudio.Language.Editor.Commands
{
    internal sealed class FormattingCommand : CommandBase
    {
        #region Dependencies

        public FormattingCommand(IVsTextView view, IVsWindowFrame frame) : base(view, frame)
        {
        }

        /// <summary>
        /// Set only while FormatHtmlCommand re-sends the command; it keeps this filter from
        /// accepting its own re-sent command.
        /// </summary>
        private bool forwardingFormat;

        #endregion

        #region CommandBase

        protected override Guid CmdGroup { get { return VSConstants.CMDSETID.StandardCommandSet2K_guid; } }

        protected override OLECMDF QueryCommandStatus(uint cmdId)
        {
            return OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED;
        }

        protected override bool IsAcceptedCommand(uint cmdId)
        {
            // While forwarding, both format ids are rejected, so the base Exec passes them
            // straight to the next target.
            return !forwardingFormat
                && (cmdId == (uint)VSConstants.VSStd2KCmdID.FORMATSELECTION
                || cmdId == (uint)VSConstants.VSStd2KCmdID.FORMATDOCUMENT);
        }

        protected override int ExecCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            bool selection = nCmdID == (uint)VSConstants.VSStd2KCmdID.FORMATSELECTION;
            // The label depends on the command, so the undo entry reads as Format Selection or
            // Format Document.
            using (new UndoAction(VsTextView, selection ? Resources.Resources.FormatSelection : Resources.Resources.FormatDocument))
            {
                // The first PHP buffer in the view's buffer graph, or null for views without PHP.
                var phpBuffer = TextView.BufferGraph.GetTextBuffers(b => b.IsPhpBuffer()).FirstOrDefault();
                if (phpBuffer != null)
                {
                    if (selection)
                        ReformatSelection(TextView.Selection, phpBuffer);
                    else
                        PhpFormatterProvider.GetFormatter(TextView, phpBuffer)?.Format();
                }
                else
                {
                    // Because this branch runs only when phpBuffer is null, forceFormat is true
                    // here and the content-type check is skipped.
                    FormatHtmlCommand(nCmdID, forceFormat: (phpBuffer == null));
                }
            }

            return VSConstants.S_OK;
        }

        private void FormatHtmlCommand(uint nCmdID, bool forceFormat)
        {
            // Pass the format command to the HTML editor.
            if (TextView.TextDataModel.ContentType.IsOfType("html") || forceFormat)
            {
                // Calling Exec on the view sends the command through its whole filter chain again,
                // this filter included.
                var target = VsTextView as IOleCommandTarget;
                if (target != null)
                {
                    var cmdGrp = VSConstants.CMDSETID.StandardCommandSet2K_guid;
                    forwardingFormat = true;
                    try
                    {
                        target.Exec(ref cmdGrp, nCmdID, 0, IntPtr.Zero, IntPtr.Zero);
                    }
                    finally
                    {
                        // Cleared in finally so that an exception from the re-sent command does
                        // not leave formatting off for good.
                        forwardingFormat = false;
                    }
                }
            }
        }

        #endregion

        void ReformatSelection(ITextSelection selection, ITextBuffer buffer)
        {
            var formatter = PhpFormatterProvider.GetFormatter(TextView, buffer);
            if (formatter == null)
                return;

            var streamSpan = selection.StreamSelectionSpan;
            // The selection bounds are in view coordinates and are mapped into positions of the
            // PHP buffer before formatting.
            int start = ClassifyUtils.MapSourcePosition(TextView, streamSpan.SnapshotSpan.Start.Position, buffer);
            int end = ClassifyUtils.MapSourcePosition(TextView, streamSpan.SnapshotSpan.End.Position, buffer);
            // Formatting is skipped when the mapped start lies after the mapped end, which
            // Span.FromBounds would reject.
            if (start <= end)
            {
                formatter.FormatPhp(Span.FromBounds(start, end), false);
            }
        }
    }
}
