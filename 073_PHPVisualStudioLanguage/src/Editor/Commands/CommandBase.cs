/*
 * Intercepts text-view commands and links each filter into a chain of command targets, either
 * through the view's command filter list or through the window frame's view helper property. The
 * base Exec and QueryStatus run a subclass's handlers only for commands it accepts in its command
 * group while it is open. Anything else, or any Exec result other than S_OK, or any negative
 * status, goes on to the next target. Close unlinks the filter, and it runs on its own when the
 * text view closes, but only if the frame constructor was used.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language.Editor.Commands
{
	/// <summary>
	/// Base of command filters that intercept commands of a text view.
	/// The filter is hooked either into the command filter chain of the view,
	/// or as the command target of the window frame.
	/// Commands that are not accepted or not handled are passed to the next command target.
	/// </summary>
	internal abstract class CommandBase : IOleCommandTarget
	{
		#region Fields

		/// <summary>
		/// Next target in the chain; Close may rewrite it on another instance when that instance
		/// unlinks itself.
		/// </summary>
		private IOleCommandTarget _nextCmd;
		private readonly IVsTextView _vsview;
		private readonly ITextView _view;
		private readonly IVsWindowFrame _frame;
		/// <summary>
		/// Once set, Exec and QueryStatus stop intercepting and only forward.
		/// </summary>
		private bool _closed;

		protected const int OleCmdErrNotSupported = unchecked((int)0x80040100); // ole error code

		protected abstract Guid CmdGroup { get; }
		protected abstract bool IsAcceptedCommand(uint cmdId);

		#endregion

		#region Constructor, Close

		protected CommandBase(IVsTextView vsview)
		{
			if (vsview == null)
				throw new ArgumentNullException("vsview");

			_vsview = vsview;
			_view = vsview.ToITextView();
			// Inserts this filter into the view's chain; the previous first filter comes back as
			// the next target.
			ErrorHandler.ThrowOnFailure(vsview.AddCommandFilter(this, out _nextCmd));
		}

		protected CommandBase(IVsTextView vsview, IVsWindowFrame frame)
		{
			ExceptionUtils.ThrowIfNull(vsview, "vsview");

			_vsview = vsview;
			_view = vsview.ToITextView();
			_frame = frame;
			if (frame != null)
			{
				object nextCmd;
				// The frame's current view helper, if any, becomes the next target, so this filter
				// sits in front of it.
				if (ErrorHandler.Succeeded(frame.GetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, out nextCmd)) && nextCmd != null)
				{
					_nextCmd = nextCmd as IOleCommandTarget;
				}
				ErrorHandler.ThrowOnFailure(frame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, this));
			}
			if (_view != null)
			{
				// Only this constructor ties Close to the view's Closed event.
				_view.Closed += OnTextViewClosed;
			}
		}

		/// <summary>
		/// Because each filter takes the place of the previous view helper, the frame holds a
		/// linked list of CommandBase instances. Close walks that list from its head and bypasses
		/// this instance: it re-points the predecessor, or the frame property when this is the
		/// head. The walk stops at the first target that is not a CommandBase. Without a frame, the
		/// filter is removed from the view's filter list instead.
		/// </summary>
		public virtual void Close()
		{
			_closed = true;
			if (_frame != null)
			{
				CommandBase previous = null;
				object nextCmd;
				ErrorHandler.Succeeded(_frame.GetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, out nextCmd));
				while (true)
				{
					var nextCmdBase = nextCmd as CommandBase;
					if (nextCmdBase == null)
						return;
					if (nextCmdBase == this)
					{
						if (previous != null)
						{
							previous._nextCmd = nextCmdBase._nextCmd;
						}
						else
						{
							_frame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, nextCmdBase._nextCmd);
						}
						return;
					}
					nextCmd = nextCmdBase._nextCmd;
					previous = nextCmdBase;
				}
			}
			_vsview.RemoveCommandFilter(this);
		}

		private void OnTextViewClosed(object sender, EventArgs e)
		{
			((ITextView)sender).Closed -= OnTextViewClosed;
			this.Close();
		}

		#endregion

		#region Exec, QueryStatus

		/// <summary>
		/// The default returns S_OK, which makes Exec report the command as handled without
		/// forwarding it.
		/// </summary>
		protected virtual int ExecCommand(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Forwards to the next target, or reports not supported when there is none.
		/// </summary>
		protected int InnerExec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			if (_nextCmd != null)
				return _nextCmd.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
			return OleCmdErrNotSupported;
		}

		/// <summary>
		/// E_FAIL as a status is negative, which QueryStatus reads as "not handled here" and
		/// forwards.
		/// </summary>
		protected virtual OLECMDF QueryCommandStatus(uint cmdId)
		{
			return unchecked((OLECMDF)VSConstants.E_FAIL);
		}

		protected IVsTextView VsTextView => _vsview;

	    protected ITextView TextView => _view;

        protected IVsWindowFrame WindowFrame => _frame;

		protected bool IsInContainedLanguageBlock()
        {
            try
            {
                // True when the caret maps through the buffer graph to a PHP buffer. Any exception
                // from the mapping is turned into false.
                var mapped = _view.Caret.Position.Point.GetPoint(ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);
                return mapped.HasValue;
            }
            catch
            {
                // safeguard agasint serious double faults
                return false;
            }
        }

		int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			if (_vsview != null && IsAcceptedCommand(nCmdID) && pguidCmdGroup == CmdGroup && !_closed)
			{
				// only when we really intercept this command
				int result = ExecCommand(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
				// Any other result, such as S_FALSE, falls through so the next target still gets
				// the command.
				if (result == VSConstants.S_OK)
					return VSConstants.S_OK; // success
			}
			return InnerExec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}

        int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            for (uint i = 0; i < cCmds; ++i)
            {
                var status = unchecked((OLECMDF)VSConstants.E_FAIL);
                if (_vsview != null && IsAcceptedCommand(prgCmds[i].cmdID) && pguidCmdGroup == CmdGroup && !_closed)
                {
                    status = QueryCommandStatus(prgCmds[i].cmdID);
                }
                // Non-negative values are real flags. A negative value hands the whole batch,
                // including entries already filled, to the next target.
                if ((int)status >= 0)
                {
                    prgCmds[i].cmdf = (uint)status;
                }
                else
                {
                    if (_nextCmd != null)
                    {
                        return _nextCmd.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
                    }
                    return OleCmdErrNotSupported;
                }
            }
            return VSConstants.S_OK;
        }
        #endregion
    }
}
