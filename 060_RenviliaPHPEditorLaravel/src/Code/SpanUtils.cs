/*
 * Span conversion helpers that turn invalid spans into an empty string or a null TextRange. For a
 * valid span starting at 4 with length 3, GetText returns snapshot characters 4 through 6.
 */
using Microsoft.WebTools.Languages.Shared.Text;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.Blade;
using Renvilia.PHP.Editor.Laravel.Code;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using SnapCaret = Microsoft.VisualStudio.Text.ITrackingPoint;
using SnapSpan = Microsoft.VisualStudio.Text.SnapshotSpan;
using SpanFact = PHP.VisualStudio.Language.Nodes.NodeSpanFactory;
using TextTrackingMode = Microsoft.VisualStudio.Text.PointTrackingMode;

namespace Renvilia.PHP.Editor.Laravel.Code
{
    static class SpanUtils
    {
        public static string GetText(this Microsoft.VisualStudio.Text.ITextSnapshot snap, Span span)
            => span.IsValid ? snap.GetText(span.Start, span.Length) : string.Empty;

        public static TextRange ToTextRange(this Span span)
            => span.IsValid ? new TextRange(span.Start, span.Length) : null;
    }
}
