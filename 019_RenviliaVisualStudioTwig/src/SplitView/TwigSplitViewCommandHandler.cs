using System;
using Microsoft.VisualStudio;
using Microsoft.WebTools.Languages.Shared.Editor;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    /// <summary>
    /// Commands of the split view's generated PHP. The view is a read-only preview that the margin
    /// refills from the template, so the commands that edit its text are eaten; the others
    /// (selection, copy, go to definition, F1 help) go on to the PHP editor.
    /// </summary>
    public class TwigSplitViewCommandHandler : ICommandTarget
    {
        /// <summary>
        /// Whether the command changes the text.
        /// </summary>
        private static bool IsEdit(Guid group, int id)
        {
            if (VSConstants.VSStd2K == group)
            {
                switch ((VSConstants.VSStd2KCmdID)id)
                {
                    case VSConstants.VSStd2KCmdID.TYPECHAR:
                    case VSConstants.VSStd2KCmdID.BACKSPACE:
                    case VSConstants.VSStd2KCmdID.DELETE:
                    case VSConstants.VSStd2KCmdID.RETURN:
                    case VSConstants.VSStd2KCmdID.TAB:
                    case VSConstants.VSStd2KCmdID.BACKTAB:
                    case VSConstants.VSStd2KCmdID.DELETEWORDLEFT:
                    case VSConstants.VSStd2KCmdID.DELETEWORDRIGHT:
                    case VSConstants.VSStd2KCmdID.CUTLINE:
                    case VSConstants.VSStd2KCmdID.DELETELINE:
                    case VSConstants.VSStd2KCmdID.COMMENT_BLOCK:
                    case VSConstants.VSStd2KCmdID.UNCOMMENT_BLOCK:
                    case VSConstants.VSStd2KCmdID.FORMATDOCUMENT:
                    case VSConstants.VSStd2KCmdID.FORMATSELECTION:
                        return true;
                }
            }

            if (VSConstants.GUID_VSStandardCommandSet97 == group)
            {
                switch ((VSConstants.VSStd97CmdID)id)
                {
                    case VSConstants.VSStd97CmdID.Cut:
                    case VSConstants.VSStd97CmdID.Paste:
                    case VSConstants.VSStd97CmdID.Delete:
                    case VSConstants.VSStd97CmdID.Undo:
                    case VSConstants.VSStd97CmdID.Redo:
                        return true;
                }
            }

            return false;
        }

        // ================= ICommandTarget ==============

        public CommandResult Invoke(Guid group, int id, object inputArg, ref object outputArg)
        {
            return IsEdit(group, id) ? CommandResult.Executed : CommandResult.NotSupported;
        }

        /// <summary>
        /// Nothing.
        /// </summary>
        public void PostProcessInvoke(CommandResult result, Guid group, int id, object inputArg, ref object outputArg)
        { }

        /// <summary>
        /// The editing commands are known here and disabled; the others are left to the next handler.
        /// </summary>
        public CommandStatus Status(Guid group, int id)
        {
            return IsEdit(group, id) ? CommandStatus.Supported : CommandStatus.NotSupported;
        }
    }
}
