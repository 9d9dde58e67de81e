using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

using Renvilia.PHP.Syntax;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.CodeSense.Parser.Fragments;
using Microsoft.VisualStudio.Text.Projection;


namespace PHP.VisualStudio.Language.Classify
{
    /// <summary>
    /// Determines is a span of code contains tokens with its corresponding classification.
    /// </summary>
    public sealed class PhpClassifier : IClassifier
    {
        /// <summary>
        /// The token and fragment lists are shared per buffer through the providers, so every
        /// classifier on a buffer sees the same lists.
        /// </summary>
        readonly TokensBuffer/*!*/_tokens;
        readonly FragmentsList/*!*/_fragments;

        public PhpClassifier(ITextBuffer/*!*/buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);

            // gets tokens provider
            _tokens = TokensProvider.GetTokens(buffer);

            // gets fragments provider
            _fragments = FragmentsProvider.GetFragments(buffer);
        }

        /// <summary>
        /// Gets function to filter out tokens not to be classified.
        /// </summary>
        private static Func<TokenInfo, bool> AllowTokenFunc(HereDocFragment[] heredocs)
        {
            // For a single heredoc the filter checks Span, while for several heredocs it checks
            // TextSpan.
            if (heredocs.Length == 1)
            {
                var heredoc = heredocs[0];

                // Only HTML heredoc should remove strings in current scope from PHP classifier.
                // Note: code inside the other heredoc fragments should be classified as strings by client
                if (PhpHtmlClassifier.IsHtmlHeredoc(heredoc))
                {
                    // Only string tokens that overlap the HTML heredoc are dropped; every other
                    // token passes.
                    return (TokenInfo t) => (t.Category != TokenCategory.StringLiteral) || !heredoc.Span.IntersectsWith(t.Span);
                }
            }
            else if (heredocs.Length > 1)
            {
                // NOTE: There could be only one HereDoc in a single line, but multiple fragments/tokens
                // HEREDOC sections are not part of the HEREDOC Fragment
                return (TokenInfo t) =>
                {
                    // A string token is dropped if any HTML heredoc in the span overlaps it.
                    return (t.Category != TokenCategory.StringLiteral) ||
                           !heredocs.Any(h => PhpHtmlClassifier.IsHtmlHeredoc(h) && h.TextSpan.IntersectsWith(t.Span));
                };
            }

            //
            return delegate (TokenInfo _) { return true; };
        }

        #region IClassifier

        /// <summary>
        /// This event is never raised here; refreshes come from the token buffer being invalidated.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

        public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            // gets tokens in the span to be processed
            var tokens = this._tokens.GetTokens(span.Span.ToSpan());

            var cspans = new List<ClassificationSpan>(tokens.Length);
            var heredocs = this._fragments.GetFragments<HereDocFragment>(span.Span.ToSpan());

            // Spans are built on the buffer's current snapshot, not the one in the request, to
            // match token offsets that follow the latest edit.
            var classificationSnapshot = span.Snapshot.TextBuffer.CurrentSnapshot;
            var filterTokenFunc = AllowTokenFunc(heredocs);

            foreach (var token in tokens)
            {
                // Tokens with no classification type are skipped before the heredoc filter runs.
                var t = PhpClassificationRegistry.GetClassificationType(token);
                if (t != null)
                {
                    if (filterTokenFunc(token)) // Note: Only non-filtered tokens are added to the output
                    {
                        cspans.Add(new ClassificationSpan(new SnapshotSpan(classificationSnapshot, token.Span.ToVsSpan()), t));
                    }
                }
            }

            return cspans;
        }

        #endregion
    }
}
