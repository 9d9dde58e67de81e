/*
 * Extension helpers that convert between character offsets, line/column positions and protocol
 * ranges, and that filter or apply text edits. Offsets are mapped to positions through an
 * ILineBreaks or snapshot, and positions are clamped back into offsets by GetPos. Buffer spans are
 * mapped to source ranges through a TextMapping. The edit filters take artifact and range arrays
 * and use binary search over them, so those arrays must be sorted by position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LSP.Protocol.Renvilia;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text.Snapshot;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.LanguageServer.Utils
{
    static class SpanUtils
    {
        /// <summary>
        /// An invalid span yields the default Range. Otherwise each end offset is converted
        /// separately through ToPosition.
        /// </summary>
        public static Range ToRange(this Span a, ILineBreaks b)
        {
            if (!a.IsValid)
                return default(Range);

            var start = a.Start.ToPosition(b);
            var end = a.End.ToPosition(b);

            return new Range(start, end);
        }

        public static Range ToRange(this INodeSpan a)
        {
            var r = a.RangeInFile;
            if (!r.IsValid)
                return default(Range);

            return new Range(r.Start, r.End);
        }

        /// <summary>
        /// A zero-length span counts as single-line even when it is invalid, because the length is
        /// checked before validity. Otherwise both ends must resolve to the same line.
        /// </summary>
        public static bool IsSingleLine(this Span a, ILineBreaks b)
        {
            if (a.Length == 0)
                return true;

            return a.IsValid && b.TryGetLineAtPosition(a.Start, out int l1) && b.TryGetLineAtPosition(a.End, out int l2) && l1 == l2;
        }

        /// <summary>
        /// Takes the line holding the position and trims it to start at the position's column. For
        /// example, column 4 on a line spanning [100,120) gives [104,120). That span is then mapped
        /// to a source range.
        /// </summary>
        public static Range GetLineRangeInSource(this PhpSourceUnit a, int position)
        {
            var snap = a.TextSnapshot;

            // start
            snap.GetLineColumnFromPosition(position, out int line, out int col);
            var firstStartRange = snap.GetLineSpan(line);
            firstStartRange = Span.FromBounds(firstStartRange.Start + col, firstStartRange.End);

            return a.TextMapping.MapToSourceRange(firstStartRange);
        }

        public static Range? DefaultToNull(this Range a) => a.IsDefault ? null : a;

        public static Span ToSpan(this Range a, ILineBreaks b)
        {
            var start = GetPos(a.Start, b);
            // When start equals end, the start offset is reused instead of resolving the same
            // position twice.
            var end = a.Start.Equals(a.End) ? start : GetPos(a.End, b);

            return Span.FromBounds(start, end);
        }

        /// <summary>
        /// Offsets in [0, TextLength) become their line and column, and negative offsets become
        /// (-1, 0). Any offset at or past the end becomes the end of line b.Count, which these
        /// helpers treat as the last line, as GetPos and VerifyLine also do.
        /// </summary>
        public static Position ToPosition(this int a, ILineBreaks b)
        {
            if (a < b.TextLength)
            {
                if (a >= 0)
                {
                    b.GetLineColumnFromPosition(a, out int l, out int c);

                    return new Position(l, c);
                }
                else
                    return new Position(-1, 0);
            }
            else
            {
                var span = b.GetLineSpan(b.Count);
                return new Position(b.Count, span.Length);
            }
        }

        public static int GetPos(int line, int column, ILineBreaks b)
        {
            if (line > b.Count) return b.TextLength;
            if (line < 0) return 0;

            var span = b.GetLineSpan(line);

            if (column <= 0) return span.Start;
            if (column >= span.Length) return span.End;

            return span.Start + column;
        }

        public static int GetPos(this Position a, ILineBreaks b) => GetPos(a.Line, a.Character, b);

        public static Range[] CodeSpanToRangeArray(this IEnumerable<Span> a, TextMapping mapping)
        {
            // Collections known to be empty skip the LINQ pipeline and share the empty array.
            if (a is ICollection c && c.Count == 0)
                return Array.Empty<Range>();

            return a.Select(x => mapping.MapToSourceRange(x)).ToArray();
        }

        /// <summary>
        /// Clamps both ends into [0, TextLength]. For example, [-3,50] on a 40-character text
        /// becomes [0,40]. Invalid spans are returned as they are.
        /// </summary>
        public static Span SanitizeSpan(this Span a, ITextSnap b)
        {
            if (!a.IsValid)
                return a;

            return Span.FromBounds(Math.Max(0, Math.Min(b.TextLength, a.Start)), Math.Max(0, Math.Min(b.TextLength, a.End)));
        }

        public static Span OffsetSpan(this Span a, int positionOffset)
        {
            if (!a.IsValid)
                return Span.Invalid;

            // Only the start moves, so the length is kept.
            return new Span(a.Start + positionOffset, a.Length);
        }

        public static int ComparePositions(this Position a, Position b) => a.CompareTo(b);

        /// <summary>
        /// The checks run in order: a function or type declaration gives only its name's span, any
        /// other language element gives its whole span, and anything else gives Span.Invalid.
        /// </summary>
        public static Span ElementNameSpan(IAstNode a)
        {
            if (a is INamedFunctionDeclaration nf)
                return nf.Name.Span;

            if (a is NamedTypeDecl td)
                return td.Name.Span;

            if (a is ILangElement e)
                return e.Span;

            return Span.Invalid;
        }

        public static TextEdit[] GetTextEdits(
            this ICodeAction action,
            TokensBuffer buffer,
            TextMapping textMapping,
            int stmtPosition,
            out Span replacedSpan,
            string annotationId = null)
        {
            // A compound action yields several replacements. Each is mapped and returned, and
            // replacedSpan stays Invalid for this path.
            if (action is ICompoundCodeAction cpa)
            {
                var edits = new Renvilia.PHP.ControlFlow.Collections.ValueList<TextEdit>();
                replacedSpan = Span.Invalid;

                foreach (var replacement in cpa.Apply(buffer, stmtPosition))
                {
                    var range = textMapping.MapToSourceRange(replacement.Span);
                    edits.Add(new TextEdit(range, replacement.NewText) { AnnotationId = annotationId });
                }

                return edits.ToArray();
            }

            var edit = action.Apply(buffer, stmtPosition);

            //Compute replaceSpan
            var rng = textMapping.MapToSourceRange(edit.Span);
            // If the edit's span cannot be mapped to the source, no edit is produced.
            if (rng.IsDefault)
            {
                replacedSpan = Span.Invalid;
                return TextEdit.EmptyArray;
            }

            // Covers the inserted text where it lands in buffer coordinates. A replacement at 50
            // with "foo()" gives Span(50,5).
            replacedSpan = new Span(edit.Span.Start, edit.NewText.Length);
            return new[] { new TextEdit(rng, edit.NewText) { AnnotationId = annotationId } };
        }

        /// <summary>
        /// Matches only a plain function call with no member target whose name, as written, is
        /// define with no namespace segments.
        /// </summary>
        public static bool IsDefineCall(ILangElement a) => a is DirectFcnCall call && call.IsMemberOf == null && call.FullName.OriginalName == new QualifiedName(new Name("define"));

        /// <summary>
        /// Returns false when the file info, its AST, or the containing unit is null, or when the
        /// unit is not a PhpSourceUnit.
        /// </summary>
        public static bool TryGetSourceUnit(this IFileInfo a, out PhpSourceUnit b) => (b = a?.Ast?.ContainingSourceUnit as PhpSourceUnit) != null;

        public static PhpTextDocument GetTextDocument(this IFileInfo a) => a.GetSourceUnit()?.Code;

        public static PhpSourceUnit GetSourceUnit(this IFileInfo a) => !a.TryGetSourceUnit(out var unit) ? null : unit;

        public static TextMapping? GetTextMapping(this IFileInfo a) => a.GetSourceUnit()?.TextMapping;

        public static bool Equals(this QualifiedName a, QualifiedName b, StringComparison comparison)
        {
            var ns1 = a.Namespaces;
            // The name and the segment count are compared first, so qualified names of different
            // depth never reach the loop.
            if (!a.Name.Value.Equals(b.Name.Value, comparison) || ns1.Length != b.Namespaces.Length)
                return false;

            for (int i = 0; i < ns1.Length; i++)
                if (!ns1[i].Value.Equals(b.Namespaces[i].Value, comparison))
                    return false;

            return true;
        }

        public static bool EqualsCaseSensitive(this QualifiedName a, QualifiedName b) => Equals(a, b, StringComparison.Ordinal);

        /// <summary>
        /// Moves the start one delta right and the end one delta left on their own lines. Lines are
        /// not checked, so the result can be empty or inverted on very short ranges.
        /// </summary>
        public static Range ShrinkRange(Range r, int delta) => new Range
        {
            Start = new Position { Character = r.Start.Character + delta, Line = r.Start.Line },
            End = new Position { Character = r.End.Character - delta, Line = r.End.Line }
        };

        /// <summary>
        /// An end at int.MaxValue on both line and character compares after every real position.
        /// </summary>
        public static Range ExtendRightSideToInfinity(Range a) => new Range(a.Start, new Position { Character = int.MaxValue, Line = int.MaxValue });

        public static IEnumerable<TextEdit> FilterEditsInPhpTags(this IEnumerable<TextEdit> edits, PhpArtifact[] artifacts, ITextSnap snapshot)
        {
            foreach (var edit in edits)
            {
                // Deletions and empty replacements always pass this filter.
                if (string.IsNullOrEmpty(edit.NewText))
                {
                    yield return edit;
                    continue;
                }

                var editPosition = GetPos(edit.Range.Start, snapshot);

                bool insideArtifact = false;
                foreach (var artifact in artifacts)
                {
                    if (artifact.language == PhpArtifactLanguage.PHP)
                    {
                        int prefixStart = artifact.outerSpan.Start;
                        int prefixEnd = artifact.outerSpan.Start + artifact.leftSeparatorLength;
                        int suffixStart = artifact.outerSpan.End - artifact.rightSeparatorLength;
                        int suffixEnd = artifact.outerSpan.End;

                        // The opening separator test is exclusive at its first character, so an
                        // insertion right before the tag is kept. With outerSpan [10,30), a left
                        // separator of 5 and a right separator of 2, offsets 11 to 14 and 28 to 29
                        // are dropped, while 10 and 15 are kept.
                        if (((editPosition > prefixStart) && (editPosition < prefixEnd)) ||
                            ((editPosition >= suffixStart) && (editPosition < suffixEnd)))
                        {
                            insideArtifact = true;
                            break;
                        }
                    }
                }

                if (!insideArtifact)
                {
                    yield return edit;
                }
            }
        }

        /// <summary>
        /// Drops the edits that touch a code artifact embedded in an HTML tag, attribute, script,
        /// style or comment: reflowing that text would move the embedded code. Edits around
        /// artifacts in plain HTML content pass.
        /// </summary>
        public static IEnumerable<TextEdit> FilterUnwantedEdits(this IEnumerable<TextEdit> edits, PhpArtifact[] artifacts, ITextSnap snapshot)
        {
            foreach (var edit in edits)
            {
                var start = GetPos(edit.Range.Start, snapshot);
                var end = GetPos(edit.Range.End, snapshot);

                bool unwanted = false;
                foreach (var artifact in artifacts)
                {
                    // The overlap test is inclusive at both ends, so an edit that only touches an
                    // artifact's boundary is also dropped.
                    if (artifact.locationKind != PhpArtifactLocationKind.HTML &&
                        artifact.locationKind != PhpArtifactLocationKind.Unknown &&
                        start <= artifact.outerSpan.End && end >= artifact.outerSpan.Start)
                    {
                        unwanted = true;
                        break;
                    }
                }

                if (!unwanted)
                {
                    yield return edit;
                }
            }
        }

        public static IEnumerable<TextEdit> IgnoreEditsRanges(this IEnumerable<TextEdit> edits, Range[] ignoredRanges)
        {
            // A null array is treated as empty, so every edit passes.
            ignoredRanges ??= Array.Empty<Range>();

            foreach (var edit in edits)
            {
                // Find the index of the first element that ends on or after the range's start
                int left = 0, right = ignoredRanges.Length;
                while (left < right)
                {
                    // Searches for the first ignored range ending after the edit's start. This
                    // requires ignoredRanges to be sorted and non-overlapping.
                    int mid = (int)Math.Floor((left + right) / 2.0);
                    // A range that ends exactly where the edit starts only touches it, so the
                    // search moves right.
                    if (ComparePositions(ignoredRanges[mid].End, edit.Range.Start) <= 0)
                        left = mid + 1;
                    else
                    {
                        // The candidate starts before the edit ends, so they overlap. Breaking out
                        // leaves left < right, which marks the edit to be skipped. For example,
                        // ignored (1,0)-(3,0) skips an edit at (2,5)-(2,5).
                        if (ComparePositions(ignoredRanges[mid].Start, edit.Range.End) < 0)
                            break;
                        right = mid;
                    }
                }

                // If we've found a range element, it intersects with the edit range
                if (left < right)
                    continue;

                yield return edit;
            }
        }

        /// <summary>
        /// Drops every edit that overlaps an artifact of any language. A null edits array yields
        /// nothing. The artifacts must be sorted by range for the binary search.
        /// </summary>
        public static IEnumerable<TextEdit> IgnoreEditsInPhpCode(this TextEdit[] edits, PhpArtifact[] artifacts)
        {
            if (edits == null)
                yield break;

            foreach (var edit in edits)
            {
                // Find the index of the first element that ends on or after the range's start
                int left = 0, right = artifacts.Length;
                while (left < right)
                {
                    int mid = (int)Math.Floor((left + right) / 2.0);
                    var artifact = artifacts[mid];
                    // PHP artifact ranges are narrowed by one character at each side, so edits on
                    // those edge characters do not count as inside.
                    var artifactRange = artifact.language == PhpArtifactLanguage.PHP ? ShrinkRange(artifact.range, 1) : artifact.range;

                    // A PHP artifact with no closing separator is treated as running to the end of
                    // the document, so any edit after its start is dropped.
                    if (artifact.language == PhpArtifactLanguage.PHP && artifact.rightSeparatorLength == 0)
                        artifactRange = ExtendRightSideToInfinity(artifactRange);

                    if (artifactRange.End.CompareTo(edit.Range.Start) <= 0)
                        left = mid + 1;
                    else
                    {
                        if (artifactRange.Start.CompareTo(edit.Range.End) < 0)
                            break;
                        right = mid;
                    }
                }

                // If we've found a range element, it intersects with the edit range
                if (left < right)
                    continue;

                yield return edit;
            }
        }

        /// <summary>
        /// ToList evaluates the validation eagerly, so an out-of-range edit throws before WithEdit
        /// is called. Each range is converted to a span and clamped before it becomes a change.
        /// </summary>
        public static ITextSnap WithEdits(this ITextSnap a, IEnumerable<TextEdit> edits) => a.WithEdit(edits.Select(e =>
        {
            VerifyLine(e.Range.Start.Line, a, e);
            VerifyLine(e.Range.End.Line, a, e);

            return new TextSnapChange(ToSpan(e.Range, a).SanitizeSpan(a), e.NewText);
        }).ToList());

        private static void VerifyLine(int line, ITextSnap snap, TextEdit edit)
        {
            // Valid lines are 0 through snap.Count inclusive, which matches the clamping in
            // GetPos.
            if (line < 0 || line > snap.Count)
                throw new ArgumentException($"line {line} is outside of linebreaks ranges [0,{snap.Count}]");
        }

        public static IEnumerable<TextEdit> ToTextEdits(this IEnumerable<TextSnapChange> a, ITextSnap editsSnapshot, ITextSnap targetSnapshot = null)
        {
            if (targetSnapshot == null)
                targetSnapshot = editsSnapshot;

            // Each change span is expressed in editsSnapshot, tracked into targetSnapshot, and
            // converted to a range there. When no target is given, both snapshots are the same.
            return a.Select(e => new TextEdit(e.Span.TrackSpan(editsSnapshot, targetSnapshot).ToRange(targetSnapshot), e.NewText));
        }

        /// <summary>
        /// Lazily scans the inline HTML tokens for the format markers. An off marker opens a region
        /// at the end of its token. An on marker closes the region at the start of its token. For
        /// example, off ending at 120 and on starting at 300 yield Span(120,180).
        /// </summary>
        public static IEnumerable<Span> GetFormatIgnoreSpans(this PhpSourceUnit unit)
        {
            (int start, int end)? ignoreRange = null;
            var snapshot = unit.TextSnapshot;
            foreach (var tokenInfo in unit.TokensBuffer)
            {
                if (tokenInfo.Token != Tokens.T_INLINE_HTML)
                    continue;

                var contents = snapshot.GetTextAsSpan(tokenInfo.Span);
                // The off check runs first, so a token holding both markers opens a region. A
                // repeated off restarts the open region, and an on with no open region is ignored.
                if (contents.Contains("@php-format off".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    ignoreRange = (tokenInfo.Span.End, 0);
                else if (contents.Contains("@php-format on".AsSpan(), StringComparison.OrdinalIgnoreCase) && ignoreRange is var range && range is { })
                {
                    yield return new Span(range.Value.start, tokenInfo.Span.Start - range.Value.start);
                    ignoreRange = null;
                }
            }

            // A region that is never closed runs to the end of the text.
            if (ignoreRange is var rg && rg is { })
                yield return new Span(rg.Value.start, snapshot.TextLength - rg.Value.start);
        }
    }
};
