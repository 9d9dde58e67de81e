/*
 * Provides the shared driver for PHP formatting commands: Format first runs the HTML reformatter
 * over the whole view when HtmlFormatEnabled is set and the view's content type is "Phalanger" or
 * "HTMLX", then hands over to the subclass's FormatDocument. FormatHtml runs the same HTML pass
 * for one span only. Both HTML passes build JavaScript and CSS block formatters through
 * ExternalFormatters and apply every edit in one buffer edit. They also keep the caret with
 * AutomaticCaretTracker and restore the horizontal scroll position afterwards.
 */
using System;
using System.Collections.Generic;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

using Renvilia.PHP.Formatter.Settings;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
	#region BasePhpFormatter

	/// <summary>
	/// Base PHP code formatter.
	/// </summary>
	internal abstract class BasePhpFormatter : IPhpFormatter
	{
		#region Fields

		/// <summary>
		/// The view whose top-level TextBuffer is read and edited by both HTML passes.
		/// </summary>
		protected readonly ITextView/*!*/_view;
		/// <summary>
		/// Spans passed to FormatPhp are in this buffer's coordinates; subclasses map them up to
		/// the view's buffer.
		/// </summary>
		protected readonly ITextBuffer/*!*/_buffer;
		/// <summary>
		/// Not checked for null, unlike view and buffer.
		/// </summary>
		protected readonly IFormatSettings _options;

		#endregion

		#region Construction

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="view">View.</param>
		/// <param name="buffer">Text buffer.</param>
		/// <param name="options">Formatting options.</param>
		public BasePhpFormatter(ITextView/*!*/view, ITextBuffer/*!*/buffer, IFormatSettings options)
		{
			ExceptionUtils.ThrowIfNull(view);
			ExceptionUtils.ThrowIfNull(buffer);

			this._view = view;
			this._buffer = buffer;
			_options = options;
		}

		#endregion

		#region IFormatter Members

		private bool IsHtmlFormatNeeded(ITextView/*!*/view)
		{
			var contentType = view.TextDataModel.ContentType;
			return HtmlFormatEnabled && (contentType.IsOfType("Phalanger") || contentType.IsOfType("HTMLX"));
		}

		/// <summary>
		/// All replacements go into one ITextEdit, so each span is read against the snapshot that
		/// was current when the edit was created, and the edits need no offset adjustment between
		/// them; Apply commits them as one change.
		/// </summary>
		protected static void ApplyEdits(ITextBuffer buffer, IEnumerable<Edit> edits)
		{
			using (var edit = buffer.CreateEdit())
			{
				foreach (var change in edits)
				{
					edit.Replace(new Microsoft.VisualStudio.Text.Span(change.Start, change.Length), change.Text);
				}

				edit.Apply();
			}
		}

		internal bool HtmlFormatEnabled = true;

		public void Format()
		{
			var view = this._view;

			if (IsHtmlFormatNeeded(view))
			{
				using (new AutomaticCaretTracker(view, startTracking: true))
				{
					var preScrollLeft = view.ViewportLeft;

					// The reformatter and the external formatters are both created before any edit
					// is applied, so they see the same snapshot.
					var formatter = new HtmlReformatter(view, view.TextBuffer.CurrentSnapshot, this._options);
					var externalFormatters = ExternalFormatters.Create(view, _options);

					var edits = formatter.Format(externalFormatters);

					ApplyEdits(view.TextBuffer, edits);

					// The left edge saved before the edits is put back so the view does not stay
					// scrolled sideways.
					view.ViewportLeft = preScrollLeft;
				}
			}

			// The PHP pass runs even when the HTML pass was skipped, and when both run it works on
			// the already reformatted text.
			FormatDocument();
		}

		protected abstract void FormatDocument();

		public void FormatHtml(Microsoft.VisualStudio.Text.Span span)
		{
			var view = this._view;

			if (IsHtmlFormatNeeded(view))
			{
				using (new AutomaticCaretTracker(view, startTracking: true))
				{
					var preScrollLeft = view.ViewportLeft;
					var formatter = new HtmlReformatter(view, view.TextBuffer.CurrentSnapshot, this._options);
					var externalFormatters = ExternalFormatters.Create(view, _options);

					var edits = formatter.FormatSpan(span, externalFormatters);

					ApplyEdits(view.TextBuffer, edits);

					view.ViewportLeft = preScrollLeft;
				}
			}
		}

		#endregion

		public abstract void FormatPhp(Microsoft.VisualStudio.Text.Span span, bool htmlFormatted = false);
		protected abstract void Format(Renvilia.PHP.Text.Span textSpan, bool htmlFormatted);
	}

	#endregion
}
