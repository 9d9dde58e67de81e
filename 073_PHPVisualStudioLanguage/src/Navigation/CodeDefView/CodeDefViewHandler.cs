/*
 * Keeps the Code Definition window in step with one text view. Caret moves and focus changes are
 * delayed, then a fresh context is handed to the window. One handler per view is stored in the
 * view's properties. It subscribes to events only when the Code Definition service is available,
 * and it unsubscribes when the view closes.
 */
using Renvilia.VisualStudio;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Linq;

namespace PHP.VisualStudio.Language.Navigation.CodeDefView
{
	/// <summary>
	/// Updates the Code Def Window when the caret is moved in the text view.
	/// </summary>
	internal class CodeDefViewHandler : IDisposable
	{
		readonly DelayAction _action = new DelayAction();
		readonly ITextView _view;
		readonly IVsCodeDefView _codedefview;
		/// <summary>
		/// Default delay in milliseconds, used when the window does not report its own refresh
		/// delay.
		/// </summary>
		int _actionDelay = 1000;

		public static CodeDefViewHandler GetOrCreate(ITextView view)
		{
			return view.Properties.GetOrCreateSingletonProperty(() => new CodeDefViewHandler(view));
		}

		CodeDefViewHandler(ITextView view)
		{
			ExceptionUtils.ThrowIfNull(view);
			this._view = view;

			this._codedefview = Services.GetService<IVsCodeDefView, SVsCodeDefView>();
			if (_codedefview != null)
			{
				uint delay;
				// The bound keeps the uint-to-int cast from overflowing. A reported 200 becomes
				// 500, while 1500 stays 1500.
				if (_codedefview.GetRefreshDelay(out delay) == VSConstants.S_OK && delay < int.MaxValue)
				{
					_actionDelay = Math.Max((int)delay, 500); // at least 0.5s
				}
				
				view.Closed += View_Closed;
				view.GotAggregateFocus += View_GotAggregateFocus;
				view.Caret.PositionChanged += Caret_PositionChanged;
				_action.Elapsed += Action_Elapsed;
			}
		}

		void UpdateContext()
		{
			// Each update passes a new context; the caret lookup runs only when the window queries
			// it.
			_codedefview.SetContext(new CodeDefViewContext(_view));
		}

		void Action_Elapsed(object sender, EventArgs e)
		{
			GuardedOperations.Call(this, UpdateContext);
		}

		void Caret_PositionChanged(object sender, CaretPositionChangedEventArgs e)
		{
			_action.InvokeAfter(_actionDelay);
		}

		void View_GotAggregateFocus(object sender, EventArgs e)
		{
			// Regaining focus uses a short fixed delay rather than the refresh delay.
			_action.InvokeAfter(100);
		}

		void View_Closed(object sender, EventArgs e)
		{
			this.Dispose();
		}

		public void Dispose()
		{
			// Also runs when no subscription was made; removing handlers that were never added has
			// no effect.
			_action.Dispose();
			_view.Closed -= View_Closed;
			_view.GotAggregateFocus -= View_GotAggregateFocus;
			_view.Caret.PositionChanged -= Caret_PositionChanged;
		}
	}
}
