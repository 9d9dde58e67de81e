using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.Text;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LSP.Protocol.Renvilia;

struct PhpArtifact
{
    public readonly Range range;
    internal readonly Range innerRange;
    public readonly PhpArtifactLanguage language;
    public readonly Span outerSpan;
    public readonly int leftSeparatorLength;
    public readonly int rightSeparatorLength;

    public PhpArtifactLocationKind locationKind;

    /// <summary>
    /// Creates artifact from bounds, arranging them so the inner span is non-negative and lies within the outer span.
    /// </summary>
    public static PhpArtifact CreateSafe(PhpArtifactLanguage lang, int outerStart, int outerEnd, int innerSourceStart, int innerSourceEnd, ILineBreaks snapshot, PhpArtifactLocationKind locationKind)
    {
        // An inner end below the inner start is clamped to give an empty inner span at the start
        // rather than a negative one.
        Span innerSpan = Span.FromBounds(innerSourceStart, Math.Max(innerSourceStart, innerSourceEnd));
        // The outer span is widened to contain the inner span. For example, outer 10..11 and
        // inner 8..12 give outer [8,12) and inner [8,12).
        Span outerSpan = Span.FromBounds(Math.Min(outerStart, innerSourceStart), Math.Max(innerSpan.End, outerEnd));
        return new PhpArtifact(lang, outerSpan, innerSpan, snapshot, locationKind);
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
