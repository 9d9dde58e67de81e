/*
 * Describes one embedded region of a projection: its language, the inner source span holding the
 * code, an outer source span that also covers the closing delimiter, and where the inner code
 * starts in the content text.
 */
using Renvilia.PHP.LSP.Protocol.Renvilia;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LSP.Text
{
    internal struct ProjectionArtifact
    {
        public readonly PhpArtifactLanguage language;

        public Span OpeningSpan => Span.FromBounds(outerSourceSpan.Start, innerSourceSpan.Start);

        public Span ClosingSpan => Span.FromBounds(innerSourceSpan.End, outerSourceSpan.End);

        public readonly Span outerSourceSpan;

        public readonly Span innerSourceSpan;

        public readonly int innerTargetPosition;

        public ProjectionArtifact(PhpArtifactLanguage language, int innerTargetPosition, Span innerSourceSpan, Span closingSpan)
        {
            this.language = language;
            this.innerTargetPosition = innerTargetPosition;

            // For example, inner [10..20) with closing [20..22) gives outer [10..22), an empty
            // OpeningSpan and a ClosingSpan of [20..22).
            if (innerSourceSpan.IsValid)
            {
                this.innerSourceSpan = innerSourceSpan;
                this.outerSourceSpan = Span.FromBounds(
                    System.Math.Min(innerSourceSpan.Start, closingSpan.Start),
                    System.Math.Max(innerSourceSpan.End, closingSpan.End));
            }
            else
            {
                // Without inner code, the artifact is just the closing span, with an empty inner
                // span at its end.
                this.innerSourceSpan = new Span(closingSpan.End, 0);
                this.outerSourceSpan = closingSpan;
            }
        }
    }
}
