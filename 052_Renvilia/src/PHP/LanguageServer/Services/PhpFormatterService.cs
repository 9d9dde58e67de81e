/*
 * Formats a PHP source unit, whole or within a selection, and returns the changes as edits on the
 * caller's snapshot. The unit's AST, tokens and snapshot are given to
 * PhpFormatter.FormatSelection, the formatted span is tracked from the unit's snapshot to the
 * given one, and the formatted text is diffed against that region's current text.
 */
using Renvilia.PHP.Formatter;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using System.Threading;
using Renvilia.PHP.LSP.Text;

namespace Renvilia.PHP.LanguageServer.Services
{
    internal class PhpFormatterService
    {
        public static IReadOnlyList<TextSnapChange> ProcessFormatting(IFormatSettings settings, PhpSourceUnit unit, Span range, ITextSnap snapshot, CancellationToken token)
        {
            ArgumentNullException.ThrowIfNull(settings, nameof(settings));
            ArgumentNullException.ThrowIfNull(unit, nameof(unit));

            if (unit.HasIncompleteAst)
            {
                // An incomplete AST is rejected before formatting, so the formatter never runs on
                // broken syntax.
                throw new InvalidOperationException(LanguageServerErrors.FormattingSyntaxError.Description);
            }

            // sanitize input span
            range = range.IsValid ? SpanUtils.SanitizeSpan(range, unit.TextSnapshot) : Span.Invalid;

            // formatting snapshot:
            var ast = unit.Ast;
            var tokens = unit.TokensBuffer;
            var originalSnapshot = unit.TextSnapshot;

            // format:
            KeyValuePair<Span, string> formattedRange = PhpFormatter.FormatSelection(ast, tokens, settings, range, token);

            // adjust formatted range to user snapshot
            Span trackedRange;

            // A valid key means the formatter replaced a specific span of the unit's own snapshot.
            if (formattedRange.Key.IsValid) // normal formatter output
            {
                // Diff offsets are relative to this tracked span and are shifted by its Start,
                // e.g. a change at 5 in a span starting at 100 lands at 105.
                trackedRange = formattedRange.Key.TrackSpan(originalSnapshot, snapshot, true, false);
                // If tracking to the caller's snapshot fails, no edits are returned rather than
                // edits at wrong offsets.
                if (!trackedRange.IsValid)
                {
                    // Something happened while mapping from original snapshot to the latest.
                    return EmptyArray<TextSnapChange>.Instance;
                }
            }
            else
            {
                // formatted whole range. Range is an invalid, we do not need to map it.
                if (string.IsNullOrEmpty(formattedRange.Value))
                {
                    // An invalid key with empty text means there is nothing to apply.
                    return EmptyArray<TextSnapChange>.Instance;
                }

                // The whole formatted text is compared with the entire current document, so the
                // shift by Start is zero.
                trackedRange = new Span(0, snapshot.TextLength);
            }

            // Compute edits
            return EditHelper
                .EnumerateEdits(formattedRange.Value, snapshot.GetText(SpanUtils.SanitizeSpan(trackedRange, snapshot)), EditHelper.PhpFormatFlags)
                .Select(x => new TextSnapChange(SpanUtils.OffsetSpan(x.Key, trackedRange.Start), x.Value))
                .Where(edit => edit.Span.IsValid)
                .ToList();
        }
    }
}
