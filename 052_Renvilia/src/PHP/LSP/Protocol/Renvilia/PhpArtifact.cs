using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Text;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LSP.Protocol.Renvilia;

readonly struct PhpArtifact
{
    public readonly Range range;
    internal readonly Range innerRange;
    public readonly PhpArtifactLanguage language;
    public readonly Span outerSpan;
    public readonly int leftSeparatorLength;
    public readonly int rightSeparatorLength;

    public readonly PhpArtifactLocationKind locationKind;

    /// <summary>
    /// Creates artifact from bounds, arranging them so the inner span is non-negative and lies within the outer span.
    /// </summary>
    public static PhpArtifact CreateSafe(PhpArtifactLanguage lang, int c1, int c3, int c2, int c2b, ILineBreaks lines, PhpArtifactLocationKind locationKind)
    {
        // A c2b below c2 is clamped to give an empty inner span at c2 rather than a negative one.
        Span innerSpan = Span.FromBounds(c2, Math.Max(c2, c2b));
        // The outer span is widened to contain the inner span. For example, c1=10, c2=8, c2b=12,
        // c3=11 gives outer [8,12) and inner [8,12).
        Span outerSpan = Span.FromBounds(Math.Min(c1, c2), Math.Max(innerSpan.End, c3));
        return new PhpArtifact(lang, outerSpan, innerSpan, lines, locationKind);
    }

    /// <summary>
    /// The separator lengths are the gaps between the outer and inner bounds. They are non-negative
    /// only when the inner span lies within the outer, which CreateSafe guarantees.
    /// </summary>
    public PhpArtifact(PhpArtifactLanguage language, Span outerSpan, Span innerSpan, ILineBreaks lines, PhpArtifactLocationKind locationKind)
    {
        this.language = language;
        this.outerSpan = outerSpan;
        this.range = outerSpan.ToRange(lines);
        this.innerRange = innerSpan.ToRange(lines);
        this.leftSeparatorLength = innerSpan.Start - outerSpan.Start;
        this.rightSeparatorLength = outerSpan.End - innerSpan.End;
        this.locationKind = locationKind;
    }
}
