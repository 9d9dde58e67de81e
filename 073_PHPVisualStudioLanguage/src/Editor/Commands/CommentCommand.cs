/*
 * Handles the standard comment and uncomment block commands for the text view. Each is enabled
 * whenever it is accepted, and on Exec it runs the comment operation on the view when the view has
 * focus.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text.Editor;
using System;

namespace PHP.VisualStudio.Language.Editor.Commands
{
	internal class CommentCommand : CommandBase
	{
        public CommentCommand(IVsTextView view) : base(view)
        {
        }

        public CommentCommand(IVsTextView view, IVsWindowFrame frame) : base(view, frame)
        {
        }

        protected override Guid CmdGroup { get { return VSConstants.CMDSETID.StandardCommandSet2K_guid; } }

        protected override bool IsAcceptedCommand(uint cmdId)
        {
            return IsCommentCommand((VSConstants.VSStd2KCmdID)cmdId)
                || IsUncommentCommand((VSConstants.VSStd2KCmdID)cmdId);
        }

        private static bool IsCommentCommand(VSConstants.VSStd2KCmdID cmd)
        {
            // Two command ids are accepted for each action: the named enum member and a raw
            // numeric id.
            return cmd == VSConstants.VSStd2KCmdID.COMMENT_BLOCK || cmd == (VSConstants.VSStd2KCmdID)136; // COMMENTBLOCK
		}

        private static bool IsUncommentCommand(VSConstants.VSStd2KCmdID cmd)
        {
            return cmd == VSConstants.VSStd2KCmdID.UNCOMMENT_BLOCK || cmd == (VSConstants.VSStd2KCmdID)137; // UNCOMMENTBLOCK
        }

        protected override OLECMDF QueryCommandStatus(uint cmdId)
        {
            return OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED;
        }

        protected override int ExecCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Without focus, or when the operation returns false, S_FALSE lets the base class
            // forward the command.
            if (TextView.HasAggregateFocus)
            {
                // The second argument is true for comment ids and false for uncomment ids.
                if (EditorOperations.DoCommentSelection(TextView, IsCommentCommand((VSConstants.VSStd2KCmdID)nCmdID)))
                {
                    return VSConstants.S_OK;
                }
            }
            return VSConstants.S_FALSE;
        }
    }
}
