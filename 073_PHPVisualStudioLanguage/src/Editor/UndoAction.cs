/*
 * Groups editor changes into one Visual Studio undo step. The constructor opens a compound action,
 * and whichever of Close (commit, also run by Dispose) or Abort (discard) runs first ends it;
 * later calls do nothing.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// Opens undo action out of which one undo step will be generated in Visual Studio.
    /// </summary>
    internal sealed class UndoAction : IDisposable
    {
        IVsCompoundAction _action;
        bool _opened;

        public UndoAction(IVsTextView view, string description)
            : this((IVsCompoundAction)view, description)
        {
        }

        public UndoAction(Microsoft.VisualStudio.Text.Editor.ITextView view, string description)
            : this(Utils.ToVsTextView(view), description)
        {
        }

        public UndoAction(IVsCompoundAction action, string description)
        {
            this._action = action;
            // _opened records whether opening succeeded; if it failed, Close and Abort never call
            // back into the action.
            this._opened = ErrorHandler.Succeeded(action.OpenCompoundAction(description));
        }

        public void Abort()
        {
            if (_opened && _action != null)
            {
                _action.AbortCompoundAction();
                // Clearing the action turns a later Close or Dispose after Abort into a no-op
                // instead of ending the step twice.
                _action = null;
            }

            _opened = false;
        }

        public void Close()
        {
            if (_opened && _action != null)
            {
                _action.CloseCompoundAction();
                _action = null;
            }

            _opened = false;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
