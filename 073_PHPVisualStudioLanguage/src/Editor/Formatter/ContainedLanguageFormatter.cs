/*
 * Lets an embedded-language formatter produce reformatted text for parts of a projection buffer
 * without touching the view. The constructor copies the projection buffer's current text into a
 * separate cloned buffer and finds the source buffer of the subclass's ContentType. A subclass
 * computes changes in that contained buffer's coordinates, maps them up with
 * MapChangesFromSourceSnapshot and applies them to the clone with ApplyChanges. Callers then ask
 * FormatAttributeValue or FormatElement for a range of the original text.
 * GetFormattedTextFromOldSpan tracks that range forward into the formatted clone, and
 * FormatElement re-indents the result to the caller's indent.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using System.Collections.Generic;
using System.Linq;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell;
using Renvilia.VisualStudio.Html.Formatting;

#nullable enable

namespace PHP.VisualStudio.Language.Editor.Formatter
{
	internal abstract class ContainedLanguageFormatter
	{
		/// <summary>
		/// A private copy of the projection text; changes are applied here, not to the view's
		/// buffer.
		/// </summary>
		protected ITextBuffer? ClonedBuffer;
		protected IProjectionBuffer? ProjectionBuffer;
		/// <summary>
		/// Snapshot of the clone before any change, used as the anchor for tracking old positions
		/// forward.
		/// </summary>
		protected ITextSnapshot? OriginalClonedSnapshot;
		/// <summary>
		/// Stays null until ApplyChanges runs, and while null GetFormattedTextFromOldSpan returns
		/// the original text.
		/// </summary>
		protected ITextSnapshot? FormattedText;
		protected ITextSnapshot? ContainedLanguageSnapshot;
		protected abstract string ContentType { get; }
		protected ITextView TextView { get; private set; }
		public IHtmlFormattingOptions Options { get; private set; }
		public ITextBufferFactoryService3 TextBufferFactoryService { get; private set; }

		public ContainedLanguageFormatter(ITextView textView, IHtmlFormattingOptions formattingOptions, ITextBufferFactoryService3 textBufferFactoryService)
		{
			this.TextView = textView;
			this.Options = formattingOptions;
			this.TextBufferFactoryService = textBufferFactoryService;

			ITextBuffer textBuffer = TextView.TextBuffer;
			this.ProjectionBuffer = textBuffer as IProjectionBuffer;
			// Without a projection buffer, or without an ITextSnapshot2 below, the clone and
			// snapshot fields stay null.
			if (ProjectionBuffer is null) return;

			var projSnapshot2 = ProjectionBuffer.CurrentSnapshot as ITextSnapshot2;
			if (projSnapshot2 is null) return;

			Microsoft.VisualStudio.Text.ITextImage image = projSnapshot2.TextImage;
			// The clone gets the projection snapshot's text image and content type, so its offsets
			// match the projection buffer's offsets at this moment.
			ClonedBuffer = TextBufferFactoryService.CreateTextBuffer(image, ProjectionBuffer.ContentType);

			OriginalClonedSnapshot = ClonedBuffer.CurrentSnapshot;

			// The first source buffer whose content type is or derives from ContentType; null when
			// there is none.
			var containedBuffer = ProjectionBuffer.SourceBuffers.Where(b => b.ContentType.IsOfType(ContentType)).FirstOrDefault();
			ContainedLanguageSnapshot = containedBuffer?.CurrentSnapshot as ITextSnapshot2;
		}

		protected void ApplyChanges(IEnumerable<TextChange> textChanges)
		{
			using (var edit = ClonedBuffer.CreateEdit())
			{
				foreach (var change in textChanges)
					edit.Replace(new Span(change.Position, change.Length), change.NewText);
				edit.Apply();
			}
			// Positions in textChanges are read against the clone's snapshot from before this
			// edit.
			FormattedText = ClonedBuffer.CurrentSnapshot;
		}

		protected string GetFormattedTextFromOldSpan(SnapshotSpan span)
		{
			if (FormattedText == null) return span.GetText();
			// The span's offsets come from the view's buffer but are used on the clone, which
			// holds the same text. With EdgeInclusive, text inserted right at either edge becomes
			// part of the result. For example, a span 10..20 into which four characters were
			// inserted maps to 10..24.
			var newSpan = OriginalClonedSnapshot.CreateTrackingSpan(span.Start, span.Length, Microsoft.VisualStudio.Text.SpanTrackingMode.EdgeInclusive, Microsoft.VisualStudio.Text.TrackingFidelityMode.Forward);
			SnapshotSpan applicableSpan = newSpan.GetSpan(FormattedText);
			int start = applicableSpan.Start;
			int length = applicableSpan.End - start;
			return FormattedText.GetText(start, length);
		}

		protected IEnumerable<TextChange> MapChangesFromSourceSnapshot(IEnumerable<TextChange> textChanges)
		{
			return textChanges.Select(change =>
			{
				// Change positions are in the contained-language snapshot; MapFromSourceSnapshot
				// turns them into spans of the projection snapshot, which line up with the clone.
				var changeSpan = new SnapshotSpan(ContainedLanguageSnapshot, change.Position, change.Length);
				var projectionSpans = ProjectionBuffer.CurrentSnapshot.MapFromSourceSnapshot(changeSpan);

				//in case when we have created span around <style> or <script>, there is only one mapped projection
				if (projectionSpans.Count > 0)
				{
					var projectionSpan = projectionSpans.Single();
					return TextChange.FromBounds(projectionSpan.Start, projectionSpan.End, change.NewText);
				}
				// A change that maps to no projection span is dropped.
				return null;
			}).Where(x => x != null);
		}
	}


	/// <summary>
	/// Serves as the external formatter for element contents and attribute values, returning the
	/// clone's formatted text for the requested original range.
	/// </summary>
	internal abstract class ElementContentFormatter : ContainedLanguageFormatter, IHtmlExternalElementFormatter
	{
		public ElementContentFormatter(ITextView textView, IHtmlFormattingOptions formattingOptions, ITextBufferFactoryService3 textBufferFactoryService)
			: base(textView, formattingOptions, textBufferFactoryService)
		{ }

		public string FormatAttributeValue(HtmlAgilityPack.HtmlAttribute attribute)
		{
			int start = attribute.ValueStartIndex;
			int length = attribute.ValueLength;

			// An empty value is returned unchanged, without looking into the formatted text.
			string formattedValue = attribute.Value;
			if (length > 0)
			{
				var htmlSnapshotSpan = new SnapshotSpan(TextView.TextBuffer.CurrentSnapshot, start, length);
				formattedValue = GetFormattedTextFromOldSpan(htmlSnapshotSpan);
			}
			return formattedValue;
		}

		public string FormatElement(HtmlAgilityPack.HtmlNode element, HtmlAgilityPack.Artifacts.ITextRange range, int leadingIndent)
		{
			int innerStart = element.InnerStartIndex, innerEnd = element.InnerStartIndex + element.InnerLength;
			// The range is clamped into the element's inner text. For example, inner start 10 and
			// inner length 20 (end 30) with range 5..25 give start max(10, min(30, 5)) = 10 and
			// end 25, so length 15. A range wholly outside the inner text collapses to length 0,
			// and InnerText is returned instead.
			int start = System.Math.Max(innerStart, System.Math.Min(innerEnd, range.Start));
			int end = System.Math.Max(innerStart, System.Math.Min(innerEnd, range.End));
			int length = end - start;

			string formattedValue = element.InnerText;
			if (length > 0)
			{
				var htmlSnapshotSpan = new SnapshotSpan(TextView.TextBuffer.CurrentSnapshot, start, length);
				formattedValue = GetFormattedTextFromOldSpan(htmlSnapshotSpan);
			}

			//shift all lines in formatted block by actual indent level
			var lines = NewLineUtils.SplitToLines(formattedValue);

			var sb = new System.Text.StringBuilder();

			string leadingWhitepspace = GetLeadingWhitespace(GetFirstNonWhitespaceLine(lines));
			// extraIndent is how far the first non-blank line must move to reach leadingIndent,
			// and every line moves by the same amount. For example, leadingIndent 8 and a first
			// line with 4 spaces give 4, so a line indented by 6 ends up at 10.
			int extraIndent = leadingIndent - IndentBuilder.TextLengthInSpaces(leadingWhitepspace, Options.TabSize);

			for (int i = 0; i < lines.Count; i++)
			{
				string line = lines[i];
				leadingWhitepspace = GetLeadingWhitespace(line);

				//also there might be wrongly trimmed indent in case there is javascript starting on same line as script tag or css on the same line as style tag
				int leadLength = IndentBuilder.TextLengthInSpaces(leadingWhitepspace, Options.TabSize);
				// A negative result, from lines that start further left than the first line,
				// becomes zero.
				int indentLength = GetCurrentLineIndent(leadLength, extraIndent);

				var indentForLine = IndentBuilder.GetIndentString(indentLength, Options.IndentType, Options.TabSize);

				sb.Append(indentForLine);
				// The old leading whitespace is dropped and the rest of the line is kept; lines
				// are joined with AppendLine, so no newline follows the last line.
				sb.Append(line, leadingWhitepspace.Length, line.Length - leadingWhitepspace.Length);
				if (i < lines.Count - 1)
					sb.AppendLine();
			}

			return sb.ToString();
		}

		private int GetCurrentLineIndent(int currentLineLeadingIndent, int delta)
		{
			return System.Math.Max(delta + currentLineLeadingIndent, 0);
		}

		internal static string GetFirstNonWhitespaceLine(IList<string> lines)
		{
			// An empty string is returned if every line is blank, since there is no non-blank line to measure.
			return lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? string.Empty;
		}

		/// <summary>
		/// Returns the whitespace prefix of s; a line made only of whitespace is returned whole,
		/// and an empty string gives an empty string.
		/// </summary>
		internal static string GetLeadingWhitespace(string s)
		{
			var defaultValue = string.IsNullOrEmpty(s) ? string.Empty : s;
			for (int i = 0; i < s.Length; i++)
			{
				if (!char.IsWhiteSpace(s[i]))
				{
					return s.Substring(0, i);
				}
			}

			// haven't found a non-whitespace character; oh, well...
			return defaultValue;
		}
	}
}
