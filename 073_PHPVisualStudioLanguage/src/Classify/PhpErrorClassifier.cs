/*
 * Marks code that analysis found to be unnecessary, so the editor can show it with the
 * UnnecessaryCode classification. The classifier subscribes to the buffer's AstProvider error
 * notifications and answers each change by announcing that the whole current snapshot must be
 * reclassified. When asked for spans, it reads the latest analysis errors and moves the requested
 * range into the text version those errors were computed against. It keeps the overlapping
 * unused-variable, unused-label and unnecessary-parentheses errors and moves each back into the
 * requested snapshot. Dispose removes the event subscription.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using PHP.VisualStudio.Language.Ast;
#nullable enable

namespace PHP.VisualStudio.Language.Classify
{
    /// <summary>
    /// Provides classification entries for analysis semantic errors.
    /// </summary>
    public sealed class PhpErrorClassifier : IClassifier, IDisposable
    {
        readonly ITextBuffer _buffer;
        readonly AstProvider _astprovider;

        public PhpErrorClassifier(ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(buffer);
            _buffer = buffer;
            _astprovider = AstProvider.GetProvider(buffer);

            // The provider's event keeps a reference to this classifier until Dispose removes the
            // handler.
            _astprovider.ErrorsChanged += astprovider_ErrorChanged;
        }

        /// <summary>
        /// Handles changes in errors list.
        /// Updates.
        /// </summary>
        private void astprovider_ErrorChanged(object? sender, EventArgs e)
        {
            RaiseClassificationChanged();
        }

        private void RaiseClassificationChanged()
        {
            // Invalidates the entire current snapshot, since the changed errors may lie anywhere
            // in it.
            ClassificationChanged?.Invoke(this, new ClassificationChangedEventArgs(SpanUtils.SnapshotSpan(_buffer.CurrentSnapshot)));
        }

        /// <summary>
        /// Track AST span (with respect to current snapshot), create new SnapshotSpan and add it to a list.
        /// </summary>
        /// <param name="result">Resulting list.</param>
        /// <param name="resultSnapshot">Snapshot to be classified.</param>
        /// <param name="astVersion">AST version with respect to which the AST snapshot was created.</param>
        /// <param name="astSpan">AST span to be added.</param>
        /// <param name="type">Classification type.</param>
        private static void Add(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, ITextVersion astVersion, Span astSpan, IClassificationType type)
        {
            // Maps a span from the AST's text version into the target snapshot's version before
            // adding it.
            var span = SpanUtils.TrackSpan(astSpan, astVersion, resultSnapshot.Version, SpanTrackingMode.EdgeInclusive);
            Add(result, resultSnapshot, span, type);
        }

        private static void Add(List<ClassificationSpan> result, ITextSnapshot resultSnapshot, Span span, IClassificationType type)
        {
            // Spans that were empty, or shrank to nothing while being tracked, are dropped.
            if (span.Length > 0)
                result.Add(new ClassificationSpan(new SnapshotSpan(resultSnapshot, span), type));
        }

        #region IClassifier

        public event EventHandler<ClassificationChangedEventArgs>? ClassificationChanged;

        public System.Collections.Generic.IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
        {
            // Spans without a snapshot, or from a buffer other than the provider's, get no
            // classifications.
            if (span.Snapshot != null && span.Snapshot.TextBuffer == _astprovider.TextBuffer)
            {
                var errors = _astprovider.GetErrors(AstProvider.ErrorSource.Analysis);
                var commonerrors = errors.Errors;

                if (commonerrors.Length != 0)
                {
                    // The query is compared in the errors' version, tracked EdgeInclusive so that
                    // text inserted at its edges still counts as overlapping.
                    var spanInErrorVersion = Utils.ToSpan(SpanUtils.TrackSpan(span.Span, span.Snapshot.Version, errors.TextVersion,
                        SpanTrackingMode.EdgeInclusive));

                    // The pooled list returns to the pool when the using block ends, so the result
                    // is copied with ToArray inside the block.
                    using (ListPool<ClassificationSpan>.Scoped(out var result))
                    {
                        for (int i = 0; i < commonerrors.Length; i++)
                        {
                            // get common error
                            var error = commonerrors[i];

                            if (error.Span.OverlapsWith(spanInErrorVersion))
                            {
                                // Error kinds are matched by reference against the shared Err
                                // instances.
                                if (ReferenceEquals(error.ErrorInfo, Err.UnusedVariable) ||
                                    ReferenceEquals(error.ErrorInfo, Err.UnusedLabel) ||
                                    ReferenceEquals(error.ErrorInfo, Err.UnnecessaryParentheses))
                                {
                                    // EdgeExclusive keeps text typed at an error's edges out of
                                    // the marked span.
                                    Add(result, span.Snapshot,
                                        SpanUtils.TrackSpan(Utils.ToVsSpan(error.Span),
                                        errors.TextVersion, span.Snapshot.Version,
                                        SpanTrackingMode.EdgeExclusive),
                                        PhpClassificationRegistry.UnnecessaryCode);
                                }
                            }

                        }

                        if (result.Count != 0)
                            return result.ToArray();
                    }
                }
            }

            return EmptyArray<ClassificationSpan>.Instance;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            _astprovider.ErrorsChanged -= astprovider_ErrorChanged;
        }

        #endregion
    }
}
