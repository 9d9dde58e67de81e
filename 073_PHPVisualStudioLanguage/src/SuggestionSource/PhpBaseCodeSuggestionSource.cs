/*
 * Keeps suggested actions in step with the caret. A caret move, or a layout change to a new
 * snapshot, asks the derived class for the applicable span at the caret. A changed span or
 * selection, or a new syntax tree, starts a background request to the derived class for actions. A
 * result is stored and enabled on the UI thread only if the span is unchanged and the tree was
 * built from that span's snapshot. Otherwise suggestions are disabled, and GetActions serves the
 * stored array.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language.Editor
{
	internal abstract class PhpBaseCodeSuggestionSource : SuggestionSource
	{
		#region GetActionsResult

        /// <summary>
        /// A result counts only with a non-empty span and at least one action; anything else makes
        /// OnStateChanged disable suggestions.
        /// </summary>
        protected struct GetActionsResult
		{
			public IPhpSuggestedAction[] Actions { get; set; }
			public Span ApplicableSpan { get; set; }

			public bool IsValid => !ApplicableSpan.IsEmpty && Actions != null && Actions.Length > 0;
		}

		#endregion

		#region Fields

		/// <summary>
		/// Current state.
		/// </summary>
		SnapshotSpan _applicableSpan;
		protected SnapshotSpan _selectionSpan;

		/// <summary>
		/// Suggested actions computed for the current applicable span.
		/// </summary>
		IPhpSuggestedAction[] _actions;
		ITextVersion _tagsTextVersion;

		#endregion

		#region Construction

		public PhpBaseCodeSuggestionSource(ITextView view, ITextBuffer buffer)
			: base(view, buffer)
		{
			view.LayoutChanged += OnLayoutChanged;
			view.Caret.PositionChanged += OnCaretPositionChanged;
			AstProvider.GetProvider(_buffer).AstChanged += astprovider_AstChanged;
		}

		/// <summary>
		/// Returns an invalid span when the position offers no suggestion, which clears both the
		/// applicable and selection spans.
		/// </summary>
		protected abstract Renvilia.PHP.Text.Span GetApplicableSpan(TokensBuffer tokens, int position);

        protected abstract Task<GetActionsResult> GetActionsAsync(GlobalCode ast, SnapshotSpan position);

		private void SetTags(IPhpSuggestedAction[] actions, ITextSnapshot snapshot)
		{
			ExceptionUtils.ThrowIfNull(snapshot);

			// Drops stale results: the snapshot must still be the applicable span's, and its
			// version must be newer than the stored one. OnStateChanged resets the stored version
			// to null, so the first result after a change is always taken, while a second result
			// for the same version keeps the first.
			lock (this) // state has to be set in this order
			{
				if (snapshot != _applicableSpan.Snapshot || _disposed)
					return;

				if (_tagsTextVersion == null || _tagsTextVersion.VersionNumber < snapshot.Version.VersionNumber)
				{
					_actions = actions;
					_tagsTextVersion = snapshot.Version;
				}
			}
		}

		#endregion

		#region Event Handlers

		private void astprovider_AstChanged(object sender, System.EventArgs e)
		{
			var provider = (AstProvider)sender;
			OnStateChanged(provider);
		}

		void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			if (e.OldSnapshot != e.NewSnapshot)
			{
				UpdateAtCaretPosition(_view.Caret.Position, true);
			}
		}

		void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
		{
			if (e.NewPosition != e.OldPosition)
			{
				UpdateAtCaretPosition(e.NewPosition, false);
			}
		}

		private void UpdateAtCaretPosition(CaretPosition caretPosition, bool layoutChanged)
		{
			// Yields null when the caret cannot be mapped into this buffer; the previous state is
			// then kept untouched.
			SnapshotPoint? point = caretPosition.Point.GetPoint(_buffer, PositionAffinity.Successor);

			if (point == null)
				return;

			var oldspan = _applicableSpan;
			var oldslnspan = _selectionSpan;

			var tokens = TokensProvider.GetTokens(_buffer);
            Renvilia.PHP.Text.Span span = GetApplicableSpan(tokens, point.Value.Position);

			_applicableSpan = span.IsValid
				? new SnapshotSpan(_buffer.CurrentSnapshot, Utils.ToVsSpan(span))
				: default;
			_selectionSpan = span.IsValid
				? GetSelectionSpan()
				: default;

			// A layout change with a valid span recomputes even if the offsets are equal, because
			// the snapshot, and so the actions, differ.
			if (oldspan.Span != this._applicableSpan.Span || oldslnspan != (Span)this._selectionSpan
				|| (_applicableSpan.Snapshot != null && layoutChanged))
			{
				OnStateChanged(AstProvider.GetProvider(_buffer));
			}
		}

		protected SnapshotSpan GetSelectionSpan()
		{
			var selection = _view.Selection;
			if (selection.IsActive && selection.Mode == TextSelectionMode.Stream)
			{
				var spans = selection.SelectedSpans;
				if (spans.Count == 1)
				{
					spans = _view.BufferGraph.CreateMappingSpan(spans[0], SpanTrackingMode.EdgeExclusive)
						.GetSpans(_buffer);

					if (spans != null && spans.Count == 1)
						return spans[0];
				}
			}

			return default;
		}

		#endregion

		#region ISuggestionSource

		private void OnStateChanged(AstProvider astprovider)
		{
			_actions = null;
			_tagsTextVersion = null;

			// Runs only when the tree was built from the exact snapshot of the span. Otherwise
			// suggestions are disabled until AstChanged arrives and re-enters here.
			if (_applicableSpan.Snapshot != null && astprovider != null && astprovider.Ast.GetTextVersion() == _applicableSpan.Snapshot.Version)
			{
				var applicableSpan = this._applicableSpan;

				Task.Run(async () =>
				{
					var result = await GetActionsAsync(astprovider.Ast, applicableSpan);
					if (result.IsValid)
					{
						// SnapshotSpan equality also compares snapshots, so a caret move or edit
						// during the await discards the result without disabling suggestions.
						if (applicableSpan == this._applicableSpan)
						{
							await Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread().InvokeAsync(() =>
                            {
                                SetTags(result.Actions, applicableSpan.Snapshot);
                                EnableSuggestions(applicableSpan.Snapshot.CreateTrackingSpan(result.ApplicableSpan, SpanTrackingMode.EdgeInclusive));
							});
						}
					}
					else
					{
						DisableSuggestions();
					}
				});

				return;
			}

			DisableSuggestions();
		}

		protected sealed override IEnumerable<IPhpSuggestedAction> GetActions(SnapshotSpan span)
		{
			// Stays empty between a state change and the arrival of the next stored result.
			return (IEnumerable<IPhpSuggestedAction>)_actions ?? System.Linq.Enumerable.Empty<IPhpSuggestedAction>();
        }
		
		protected override void Dispose(bool disposing)
		{
			if (!_disposed && _view != null && _buffer != null)
			{
				_view.LayoutChanged -= OnLayoutChanged;
				_view.Caret.PositionChanged -= OnCaretPositionChanged;
				AstProvider.GetProvider(_buffer).AstChanged -= astprovider_AstChanged;
				_actions = null;
				_tagsTextVersion = null;
			}
			base.Dispose(disposing);
		}

		#endregion

	}
}
