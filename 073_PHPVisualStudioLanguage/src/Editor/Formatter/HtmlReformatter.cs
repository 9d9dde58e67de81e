/*
 * Reformats a PHP/HTML editor snapshot and returns the changes as edits. It fills an artifact
 * collection from the snapshot text, runs the HTML formatter with options wrapped from the PHP
 * format settings, diffs the old text against the new into a change list, and wraps each change as
 * an Edit. Format covers the whole snapshot. FormatSpan formats a range, diffs only the text the
 * formatter reports for the range it actually used, and shifts each edit by that range's start.
 * The nested adapter exposes the snapshot as a text provider for the formatter.
 */
using Renvilia.PHP.Formatter;
using Renvilia.VisualStudio.Html.Formatting;
using HtmlAgilityPack.Artifacts;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Html;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    sealed class HtmlReformatter
    {
        private readonly ITextView _view;
        private readonly ITextSnapshot _snapshot;
        private readonly Renvilia.PHP.Formatter.Settings.IFormatSettings _options;

        /// <summary>
        /// Both Format methods read only this snapshot, so the positions in the returned edits
        /// refer to it.
        /// </summary>
        public HtmlReformatter(ITextView view, ITextSnapshot snapshot, Renvilia.PHP.Formatter.Settings.IFormatSettings options)
        {
            _view = view;
            _snapshot = snapshot;
            _options = options;
        }

        #region TextSnapshot

        /// <summary>
        /// Implements <see cref="ITextProvider"/> for our <see cref="ITextSnapshot"/>
        /// </summary>
        class TextSnapshot : ITextProvider
        {
            private readonly ITextSnapshot _snapshot;

            public TextSnapshot(ITextSnapshot snapshot)
            {
                _snapshot = snapshot;
            }

            public int Length { get { return _snapshot.Length; } }

            /// <summary>
            /// Positions map directly to snapshot offsets with no shift.
            /// </summary>
            public char this[int position] { get { return _snapshot[position]; } }

            public string GetText(ITextRange range)
            {
                return _snapshot.GetText(range.Start, range.Length);
            }
        }
        #endregion

        public IEnumerable<Edit> Format(HtmlExternalFormatters externalFormatters)
        {
            // A new collection and formatter are built on every call, so no state carries over
            // between calls.
            PhpArtifactCollection collection = new PhpArtifactCollection();
            VsHtmlFormattingOptions formattingOptions = new VsHtmlFormattingOptions(_options);
            HtmlFormatter formatter = new HtmlFormatter(externalFormatters, formattingOptions);

            /* Fill the collection with Artifacts */
            string sourceText = _snapshot.GetText();
            // Artifacts are filled from the full text before formatting because the formatter
            // takes the collection as input.
            collection.Fill(sourceText);

            /* Get the reformatted text. */
            string reformattedText = formatter.Format(new TextSnapshot(_snapshot), collection);

            /* Generate the change list */
            var changeList = new List<TextChange>();
            // Diffing the full original text against the full result gives change positions that
            // are already relative to the snapshot start.
            TextChanges.BuildChangeList(sourceText, reformattedText, changeList);

            /* Convert TextChange to Edit */
            return changeList.Select(change => new Edit(change));
        }

        public IEnumerable<Edit> FormatSpan(Microsoft.VisualStudio.Text.Span span, HtmlExternalFormatters externalFormatters)
        {
            PhpArtifactCollection collection = new PhpArtifactCollection();
            VsHtmlFormattingOptions formattingOptions = new VsHtmlFormattingOptions(_options);
            HtmlFormatter formatter = new HtmlFormatter(externalFormatters, formattingOptions);

            /* Fill the collection with Artifacts */
            collection.Fill(_snapshot.GetText());

            ITextRange actualRange;
            string resultValue;
            // The formatter may use a range other than the one requested. actualRange reports that
            // range, and resultValue serves here as the old text for the diff.
            string reformattedText = formatter.FormatRange(new TextSnapshot(_snapshot), new TextRange(span.Start, span.End), collection, out actualRange, out resultValue);
            
            var changeList = new List<TextChange>();
            TextChanges.BuildChangeList(resultValue, reformattedText, changeList);
            
            // Changes are relative to resultValue, so Edit's + operator with actualRange.Start
            // moves them to snapshot offsets. For example, a change at 5 in a range starting at
            // 120 lands at 125. Select is lazy, so edits are built only when the result is
            // enumerated.
            return changeList.Select(change => new Edit(change) + actualRange.Start);
        }
    }
}
