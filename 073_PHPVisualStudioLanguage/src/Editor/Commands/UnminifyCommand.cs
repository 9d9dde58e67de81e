/*
 * Takes over one command id from a fixed HTML editor command group. It reports the command as
 * supported but invisible and hidden on the context menu, and on Exec it does nothing while
 * reporting success.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.VisualStudio.Language.Editor.Commands
{
    internal sealed class UnminifyCommand : CommandBase
    {
        public static readonly Guid HtmlEditorCmdSetGuid = new Guid("78F03954-2FB8-4087-8CE7-59D71710B3BB");
        public const int UnminifyCmd = 0x10;

        public UnminifyCommand(IVsTextView view, IVsWindowFrame frame) : base(view, frame)
        {
        }

        protected override Guid CmdGroup => HtmlEditorCmdSetGuid;

        protected override OLECMDF QueryCommandStatus(uint cmdId)
        {
            // Supported together with invisible and DEFHIDEONCTXTMENU, so the command is hidden in
            // the UI instead of being passed on.
            return OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE | OLECMDF.OLECMDF_DEFHIDEONCTXTMENU;
        }

        protected override bool IsAcceptedCommand(uint cmdId)
        {
            return cmdId == UnminifyCmd;
        }

        protected override int ExecCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // 0 is S_OK, so the base Exec treats the command as handled and never forwards it.
            return 0;
        }
    }
}
