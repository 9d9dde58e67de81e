using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Text.Editor;

namespace PHP.VisualStudio.Language.MEF
{
    /// <summary>
    /// Disables quote completion in comments.
    /// </summary>
    [Export(typeof(IBraceCompletionSessionProvider))]
    [BracePair('\'', '\'')]
    [ContentType("Phalanger")]
    sealed class BraceCompletionInCommentsDisabler : IBraceCompletionSessionProvider
    {
        /// <summary>
        /// Gets the <see cref="IClassifierAggregatorService"/> imported instance.
        /// </summary>
        [Import]
        public IClassifierAggregatorService AggregatorService;

        /// <summary>
        /// One classifier aggregator is cached per buffer in its property bag, so repeated quote
        /// typing reuses it instead of creating a new one each time.
        /// </summary>
        public IClassifier GetClassifier(Microsoft.VisualStudio.Text.ITextBuffer buffer)
        {
            return buffer.Properties.GetOrCreateSingletonProperty(
                typeof(BraceCompletionInCommentsDisabler),
                () => this.AggregatorService.GetClassifier(buffer));
        }

        public bool TryCreateSession(ITextView textView, Microsoft.VisualStudio.Text.SnapshotPoint openingPoint, char openingBrace, char closingBrace, out IBraceCompletionSession session)
        {
            session = null;
            // The opening quote sits one character before openingPoint; if openingPoint were at
            // position zero, Subtract would throw.
            var openingPosition = openingPoint.Subtract(1); // IntelliSense is already done, "openingPoint" is one char after openning quote.
            var classificationSpans = GetClassifier(openingPoint.Snapshot.TextBuffer).GetClassificationSpans(
                new Microsoft.VisualStudio.Text.SnapshotSpan(openingPosition, 1)); // IntelliSense commits on opening quote.
            // Only the classification covering the quote itself matters, so a comment span merely
            // adjacent to it does not suppress pairing.
            var span = classificationSpans.FirstOrDefault(x => x.Span.Contains(openingPosition));

            // Opening quote in comment.
            // Quotes in comments are not paired.
            if (span?.ClassificationType?.Classification == "comment")
            {
                // Returning true with a null session tells the editor this provider handled the
                // character, so the default provider does not pair the quote.
                return true;
            }

            // Nothing was suppressed, let the completion fly.
            return false;
        }
    }
}
