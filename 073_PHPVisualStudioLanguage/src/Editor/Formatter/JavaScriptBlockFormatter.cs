/*
 * Formats the JavaScript held in the view's contained TypeScript buffer with the Roslyn formatter,
 * once, while the object is being constructed. The Roslyn document for that buffer is formatted
 * over its full length, using options taken from the HTML formatting settings. The resulting
 * changes are mapped to projection positions and applied to the cloned buffer, where the inherited
 * methods later read the formatted text.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.CodeAnalysis.Text;

#nullable enable

namespace PHP.VisualStudio.Language.Editor.Formatter
{
	internal sealed class JavaScriptBlockFormatter : ElementContentFormatter
	{
		/// <summary>
		/// The contained source buffer is picked by this content type.
		/// </summary>
		protected override string ContentType => "TypeScript";

		public JavaScriptBlockFormatter(ITextView textView, Renvilia.VisualStudio.Html.Formatting.IHtmlFormattingOptions formatterOptions, ITextBufferFactoryService3 textBufferFactoryService)
			: base(textView, formatterOptions, textBufferFactoryService)
		{
			var document = this.ContainedLanguageSnapshot?.GetOpenDocumentInCurrentContextWithChanges();

			// With no open Roslyn document, no change is applied, and callers get the original
			// text back.
			if (document == null) return;

			var textChanges = GetTextChanges(document);
			var mappedTextChanges = MapChangesFromSourceSnapshot(textChanges);
			ApplyChanges(mappedTextChanges);
		}

		private IEnumerable<TextChange> GetTextChanges(Microsoft.CodeAnalysis.Document document)
		{
			bool useTabsInsteadSpaces = Options.IndentType == Renvilia.VisualStudio.Html.Formatting.IndentType.Tabs;
			int tabSize = Options.TabSize;
			string language = document.Project.Language;
			int indentSize = Options.IndentSize;
			string newLine = Options.NewLine;

			// UseTabs receives useTabsInsteadSpaces, the tabs setting, which is
			// passed through exactly as written.
			var workspaceOptions = document.Project.Solution.Workspace.Options
				.WithChangedOption(Microsoft.CodeAnalysis.Formatting.FormattingOptions.UseTabs, language, useTabsInsteadSpaces)
				.WithChangedOption(Microsoft.CodeAnalysis.Formatting.FormattingOptions.TabSize, language, tabSize)
				.WithChangedOption(Microsoft.CodeAnalysis.Formatting.FormattingOptions.IndentationSize, language, indentSize)
				.WithChangedOption(Microsoft.CodeAnalysis.Formatting.FormattingOptions.NewLine, language, newLine);

			// One span over the whole contained snapshot, so all of the script text is formatted
			// whatever range is asked for later.
			var textSpan = TextSpan.FromBounds(0, ContainedLanguageSnapshot.Length);
	
			IEnumerable<Microsoft.CodeAnalysis.Text.TextChange> textChanges = Enumerable.Empty<Microsoft.CodeAnalysis.Text.TextChange>();

			// Run blocks the calling thread until the asynchronous formatting finishes, so the
			// constructor returns with the changes ready.
			ThreadHelper.JoinableTaskFactory.Run(async () =>
			{
				Microsoft.CodeAnalysis.Document formattedDocument = await Microsoft.CodeAnalysis.Formatting.Formatter.FormatAsync(document, new List<TextSpan>() { textSpan }, workspaceOptions);

				textChanges = await formattedDocument.GetTextChangesAsync(document);
			});

			// Positions stay relative to the contained snapshot; MapChangesFromSourceSnapshot
			// moves them to the projection.
			return textChanges.Select(vsTextChange => new PHP.VisualStudio.Language.TextChange(vsTextChange.Span.Start, vsTextChange.Span.Length, vsTextChange.NewText));
		}
	}
}
