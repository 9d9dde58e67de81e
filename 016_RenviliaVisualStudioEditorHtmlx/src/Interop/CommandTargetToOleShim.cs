/*
 * Exposes an editor command target as an OLE command target. QueryStatus asks the target for the
 * status of each requested command and turns it into OLECMDF flags. Exec converts the native
 * VARIANT input to a managed object, invokes the command, runs the post-process step with the same
 * result and writes any output back as a VARIANT.
 */
using System;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.WebTools.Languages.Shared.Editor;

namespace Renvilia.VisualStudio.Editor.Htmlx.Interop
{
    /// <summary>
    /// A command target as an OLE command target: QueryStatus and Exec go to the command target.
    /// </summary>
    public sealed class CommandTargetToOleShim : IOleCommandTarget
    {
        private readonly ITextView _textView;
        private readonly ICommandTarget _commandTarget;

        public CommandTargetToOleShim(ITextView textView, ICommandTarget commandTarget)
        {
            _textView = textView;
            _commandTarget = commandTarget;
        }

        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            // The loop runs cCmds times, the count the caller gives, not prgCmds.Length.
            for (int i = 0; i < cCmds; i++)
            {
                var status = _commandTarget.Status(pguidCmdGroup, (int)prgCmds[i].cmdID);
                // One NotSupported command ends the loop and makes the whole call fail; entries
                // after it are left unwritten.
                if (status == CommandStatus.NotSupported)
                {
                    return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
                }
                // Any other status counts as supported, e.g. Enabled with Latched gives SUPPORTED,
                // ENABLED and LATCHED.
                uint flags = (uint)OLECMDF.OLECMDF_SUPPORTED;
                if ((status & CommandStatus.Enabled) != 0) flags |= (uint)OLECMDF.OLECMDF_ENABLED;
                if ((status & CommandStatus.Invisible) != 0) flags |= (uint)OLECMDF.OLECMDF_INVISIBLE;
                if ((status & CommandStatus.Latched) != 0) flags |= (uint)OLECMDF.OLECMDF_LATCHED;
                prgCmds[i].cmdf = flags;
            }
            // 0 is S_OK.
            return 0;
        }

        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // With no input pointer the command gets null.
            object input = pvaIn != IntPtr.Zero ? System.Runtime.InteropServices.Marshal.GetObjectForNativeVariant(pvaIn) : null;
            object output = null;
            var result = _commandTarget.Invoke(pguidCmdGroup, (int)nCmdID, input, ref output);
            // Post-processing sees the same result and output, before the output is copied back.
            _commandTarget.PostProcessInvoke(result, pguidCmdGroup, (int)nCmdID, input, ref output);
            // Output is written only when the caller passed a buffer and the target produced a
            // value.
            if (pvaOut != IntPtr.Zero && output != null)
            {
                System.Runtime.InteropServices.Marshal.GetNativeVariantForObject(output, pvaOut);
            }
            // Every result other than NotSupported is reported as S_OK.
            return result == CommandResult.NotSupported ? (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED : 0;
        }
    }
}
