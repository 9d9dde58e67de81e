/*
 * Formats PHP text in the view: FormatDocument and FormatPhp both end in Format. Format tokenizes
 * and parses the current snapshot, lets the PHP formatter rewrite the given span (or the whole
 * file for Span.Invalid), and writes back only the characters that differ. FormatPhp first maps a
 * span from the PHP buffer up to the view's buffer. When the text was not formatted as HTML
 * beforehand, the settings are copied with HTML indenting by PHP blocks turned off. Any exception
 * during Format is passed to ExceptionUtils.HandleException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Classify;

using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

using Renvilia.PHP.Text;
using Renvilia.PHP.CodeSense;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

using PhpFormatter = Renvilia.PHP.Formatter.PhpFormatter;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
	#region NewPhpFormatter

	/// <summary>
	/// Common PHP code formatter.
	/// </summary>
	internal sealed class NewPhpFormatter : BasePhpFormatter
	{
		public NewPhpFormatter(ITextView/*!*/view, ITextBuffer/*!*/buffer, IFormatSettings options)
			: base(view, buffer, options)
		{
		}

		protected override void Format(Renvilia.PHP.Text.Span span, bool htmlFormatted = true)
		{
			try
			{
				var snapshot = _view.TextBuffer.CurrentSnapshot;

				var tokens = TokensProvider.CreateTokensSnapshot(snapshot, _view.GetTextDocument().GetPhpLanguageFeatures());
				// The AST can be null (see GetAstForSnapshot) and is passed on to the formatter as
				// it is.
				GlobalCode	ast = GetAstForSnapshot(snapshot);

                IFormatSettings settings = htmlFormatted ? _options : WithoutHtmlIndent(_options);

                // The result pairs the span to replace (Key) with its new text (Value).
                var edit = PhpFormatter.FormatSelection(ast, tokens, settings, span);
				Renvilia.PHP.Text.Span oldContentSpan = span;

				string oldContent;
				string fullScriptText = snapshot.GetText();
				if (edit.Key.IsValid)
				{
					// The returned span is clamped to the text; for example, 5..120 on a
					// 100-character text becomes 5..100.
					oldContentSpan = Renvilia.PHP.Text.Span.FromBounds(Math.Max(edit.Key.Start, 0), Math.Min(edit.Key.End, fullScriptText.Length));
					oldContent = snapshot.GetText(oldContentSpan.ToVsSpan());
				}
				else if (string.IsNullOrEmpty(edit.Value))
				{
					// No valid span and no new text: there is nothing to apply.
					return;
				}
				else
				{
					// No valid span but new text: the new text is compared against the whole file.
					oldContentSpan = Renvilia.PHP.Text.Span.FromBounds(0, fullScriptText.Length);
					oldContent = fullScriptText;
				}

                // Only the differing characters are edited, so unchanged lines stay untouched. Offsets
                // are relative to oldContent, so they are shifted by its start.
                IEnumerable<Edit> edits = EditHelper.EnumerateEdits(edit.Value, oldContent, EditHelper.PhpFormatFlags).
                    Select(change => new Edit(new Renvilia.PHP.Text.Span(oldContentSpan.Start + change.Key.Start, change.Key.Length), change.Value));

                ApplyEdits(_view.TextBuffer, edits);
			}
			catch (Exception e)
			{
				ExceptionUtils.HandleException(e);
			}
		}

		/// <summary>
		/// Gets <see cref="GlobalCode"/> corresponding to given <see cref="ITextSnapshot"/>.
		/// Tries to get from cache. Parse and cache otherwise.
		/// Returns <c>null</c> if the parsing process was not successful.
		/// </summary>
		private GlobalCode GetAstForSnapshot(ITextSnapshot snapshot)
		{
			CommonError[] errors = null;
			SourceUnit sourceUnit = null;
			var itextDoc = _view.GetTextDocument();

			IProjectContainer project = itextDoc.ResolveProject();
			// Files that resolve to no project are not parsed, and the formatter gets a null AST.
			if (project == null) return null;

			try
			{
				sourceUnit = CodeParserHelper.ParseCode(project, itextDoc, snapshot, out errors);
			}
			catch { }

			if (sourceUnit.Ast == null || errors.Any(err => err.ErrorInfo.Id != FatalErrors.SyntaxError.Id))
			{
				return null;
			}

			return sourceUnit.Ast;
		}

		protected override void FormatDocument()
		{
			// Span.Invalid asks for the whole file; htmlFormatted takes this override's default of
			// true, so HTML indenting by PHP blocks stays on.
			Format(Renvilia.PHP.Text.Span.Invalid);
		}

		public override void FormatPhp(Microsoft.VisualStudio.Text.Span span, bool htmlFormatted = true)
		{
			var snapshotSpan = new SnapshotSpan(_buffer.CurrentSnapshot, span);
			// Mapping from the PHP buffer up to the view's buffer can give several spans; when it
			// gives none, nothing is formatted.
			var containedSpans = this._view.BufferGraph.MapUpToBuffer(snapshotSpan, SpanTrackingMode.EdgeExclusive, _view.TextBuffer);

			if (containedSpans.Count > 0)
			{
				Renvilia.PHP.Text.Span phpSpan;
				if (containedSpans.Count > 1)
				{
					// Several spans are merged into one from the first start to the last end, gaps
					// included; for example, 10..20 and 40..50 give 10..50.
					phpSpan = Renvilia.PHP.Text.Span.FromBounds((int)containedSpans.First().Start, (int)containedSpans.Last().End);
				}
				else
				{
					phpSpan = containedSpans.First().Span.ToSpan();
				}

				Format(phpSpan, htmlFormatted);
			}
		}

		/// <summary>
		/// Builds a new FormatSettings over settings and adds IndentHtmlByPhpBlocks set to false.
		/// </summary>
		public IFormatSettings WithoutHtmlIndent(IFormatSettings settings)
		{
            FormatSettings result = new FormatSettings(settings, false);
            result.Add(KnownSettings.IndentHtmlByPhpBlocks, false);
            return result;
        }
	}

	#endregion
}
