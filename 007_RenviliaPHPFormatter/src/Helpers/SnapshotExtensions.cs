using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Text;
using Renvilia.Text;
using Renvilia.Text.Snapshot;
using System;

namespace Renvilia.PHP.Formatter.Helpers
{
    public static class SnapshotExtensions
    {
        /// <summary>
        /// Indents inner block of the given block.
        /// The block is defined by the lines <c>lineOpening</c> and <c>lineClosing</c>..
        /// </summary>
        public static ITextSnap IndentBlock(this ITextSnap snap, IFormatSettings settings, int lineOpening, int lineClosing)
        {
            Contract.ThrowIfNull(snap, nameof(snap));
            Contract.ThrowIfNull(settings, nameof(settings));

            // inline literal, no need to fixup indentation
            if (lineOpening < 0 || lineOpening >= lineClosing)
            {
                return snap;
            }

            // compute block indent level
            var level = settings.CountIndent(snap.GetLineAsSpan(lineOpening), out var _);

            // Compute the lowest indent of any line in the block.
            // We want to preserve the extra indentation in each block line.
            int minIndent = int.MaxValue;
            for (int l = lineOpening + 1; l < lineClosing; ++l)
            {
                var span = snap.GetLineAsSpan(l);
                if (!span.IsWhiteSpace()) // ignore white lines
                {
                    minIndent = Math.Min(minIndent, settings.CountIndent(span));
                }
            }

            using (ListPool<TextSnapChange>.Scoped(out var changes))
            {
                // The closing line is included here but was left out of the minimum above, so it
                // gets the block level, not the inner one.
                for (int l = lineOpening + 1; l <= lineClosing; ++l)
                {
                    var span = snap.GetLineSpan(l);

                    // replace line start with formatted indentation
                    var line = snap.GetLineAsSpan(l);
                    var ws = line.GetWhitespaceSpan();

                    if (line.IsWhiteSpace())
                    {
                        // White line
                        if (ws.Length != 0)
                        {
                            // Remove white lines indentation
                            changes.Add(new TextSnapChange(new Text.Span(span.Start, ws.Length), string.Empty));
                        }
                    }
                    else
                    {
                        // Non white line
                        var indent = Math.Max(0, settings.CountIndent(ws, out int extra) - minIndent);
                        string expected =
                            (l < lineClosing ? settings.GetIndentationString(level + 1 + indent) : settings.GetIndentationString(level))
                            + (extra > 0 ? new string(' ', extra) : null);

                        // change needed?
                        if (!ws.Equals(expected.AsSpan(), StringComparison.Ordinal))
                        {
                            changes.Add(new TextSnapChange(new Text.Span(span.Start, ws.Length), expected));
                        }
                    }
                }

                // All changes apply in one edit against the original snapshot, so their spans stay
                // based on its positions.
                return snap.WithEdit(changes, -1);
            }
        }
    }
}
