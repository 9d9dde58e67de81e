/*
 * Indents the body of each Blade block and each multiline directive argument list in a text
 * snapshot, using folding ranges from a resolver bound to snapshots. Ranges are sorted by start
 * and filtered by an optional line window. Each remaining range is passed to IndentBlock, whose
 * returned snapshot feeds the next step.
 */
using PHP.VisualStudio.Language.Nodes.Frameworks;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Nodes.Project;
using Renvilia.Text.Snapshot;
using Renvilia.PHP.Text;
using Renvilia.PHP.Formatter.Helpers;

namespace Renvilia.PHP.Formatter.Blade
{
    public static class BladeFormatter
    {
        /// <summary>
        /// Orders positions by line, then column; the result is negative when self comes first.
        /// </summary>
        static int Compare(ShortPosition self, ShortPosition other)
        {
            if (self.Line != other.Line)
                return self.Line - other.Line;
            else
                return self.Column - other.Column;
        }

        public static ITextSnap WithIndentedBladeBlocks(this ITextSnap snapshot, IFormatSettings settings, IProject project, int lineFrom = -1, int lineTo = -1)
        {
            using (ListPool<FoldingRange>.Scoped(out var foldingRanges))
            {
                var resolver = new BladeFoldingResolver();
                resolver.CollectBladeFolding(foldingRanges, snapshot, project, treatMultilineDirectivesAsFolding: true);

                // The arguments are swapped, so ranges run from the latest start to the earliest.
                foldingRanges.Sort((FoldingRange a, FoldingRange b) => Compare(b.start, a.start));

                foreach (var folding in foldingRanges)
                {
                    var toIndent = folding;
                    if (lineFrom >= 0 && toIndent.end.Line < lineFrom)
                    {
                        continue;
                    }
                    if (lineTo >= 0 && toIndent.start.Line >= lineTo)
                    {
                        continue;
                    }

                    snapshot = snapshot.IndentBlock(settings, toIndent.start.Line, toIndent.end.Line + 1);
                }
            }

            return snapshot;
        }

        sealed class BladeFoldingResolver : Blade.BladeFoldingResolver<ITextSnap, FoldingRange>
        {
            protected override FoldingRange CreateFoldingRange(ShortPosition start, ShortPosition end)
            {
                return new FoldingRange { start = start, end = end };
            }

            protected override string GetText(ITextSnap snap)
            {
                return snap.GetText();
            }

            /// <summary>
            /// Converts a character offset from the lexer into the snapshot's line and column.
            /// </summary>
            protected override ShortPosition ToPosition(ITextSnap snap, int p)
            {
                snap.GetLineColumnFromPosition(p, out var line, out var column);
                return new ShortPosition(line, column);
            }
        }

        struct FoldingRange
        {
            public ShortPosition start;
            public ShortPosition end;
        }
    }
}
