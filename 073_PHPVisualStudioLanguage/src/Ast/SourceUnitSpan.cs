/*
 * Pairs a parsed source unit with a span in it and turns the span's start into a current
 * line/column position. It tracks the start from the text version the unit was parsed in to the
 * buffer's current version. For a projection buffer it then maps the result down to the underlying
 * document. Without an editor version it uses the unit's own line breaks. Equality and hashing let
 * instances act as keys for one span in one unit.
 */
using Renvilia.PHP.Errors;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using PHP.VisualStudio.Language.Ast.Analysis;
using System;
using SyntaxSourceUnit = Renvilia.PHP.Syntax.SourceUnit;
using Span = Renvilia.PHP.Text.Span;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Encapsulates a span within a source code element.
    /// </summary>
    internal sealed class SourceUnitSpan : IEquatable<SourceUnitSpan>
    {
        readonly SyntaxSourceUnit _unit;
        readonly Span _span;

        public SyntaxSourceUnit SourceUnit { get { return _unit; } }
        public Renvilia.PHP.Syntax.Ast.GlobalCode Ast { get { return _unit.Ast; } }
        public Renvilia.PHP.Text.ILineBreaks LineBreaks { get { return _unit.LineBreaks; } }
        public Span OriginalSpan { get { return _span; } }
        public ITextVersion TextVersion { get { return _unit.GetTextVersion(); } }
        public ITextSnapshot TextSnapshot { get { return _unit.GetTextSnapshot(); } }

        public SourceUnitSpan(SyntaxSourceUnit unit, Span span)
        {
            _unit = unit;
            _span = span;
        }

        /// <summary>
        /// Resolves the current file position in the source unit.
        /// </summary>
        public ShortPosition GetCurrentTopPosition()
        {
            // An invalid span gives ShortPosition.Invalid without touching the unit's snapshot.
            if (_span.IsValid)
            {
                var version = this.TextVersion;
                if (version != null)
                {
                    // current position within visible snapshot:
                    var topsnapshot = version.TextBuffer.CurrentSnapshot;
                    // Tracking from the parse-time version means edits made since parsing shift
                    // the start. Only the tracked span's Start is kept.
                    int position = _span.ToVsSpan().TrackSpan(version, topsnapshot.Version).Start;

                    // visible document snapshot:
                    if (version.TextBuffer is IProjectionBuffer projection)
                    {
                        // current document snapshot:
                        var projectionSnapshot = projection.CurrentSnapshot;

                        // visible document position resolution:
                        try
                        {
                            // In a projection buffer the offset is mapped to the source snapshot,
                            // so line and column refer to the underlying document. If mapping
                            // throws, the position in the top snapshot below is used instead.
                            var pti = projectionSnapshot.MapToSourceSnapshot(position);
                            return pti.Position.ToShortPosition(pti.Snapshot);
                        }
                        catch { }
                    }

                    return position.ToShortPosition(topsnapshot);
                }
                else
                {
                    // The unit has no editor version here, so the original start is converted with
                    // the unit's line breaks and not adjusted for later edits.
                    return _span.Start.ToShortPosition(this.LineBreaks);
                }
            }
            else
            {
                return ShortPosition.Invalid;
            }
        }

        #region IEquatable<SourceUnitSpan>

        public bool Equals(SourceUnitSpan other)
        {
            // Spans are equal only when they point at the same unit instance and hold an equal
            // span.
            return
                object.ReferenceEquals(this, other) ||
                (other != null && object.ReferenceEquals(_unit, other._unit) && _span == other._span);
        }

        public override int GetHashCode()
        {
            // Equal instances share a unit and therefore a file path, so hashing the path
            // case-insensitively stays consistent with Equals.
            return
                _span.GetHashCode() ^
                StringComparer.InvariantCultureIgnoreCase.GetHashCode(_unit.FilePath);
        }

        #endregion
    }
}
