/*
 * Highlights a brace and its matching brace near the caret in one buffer of a view. Caret moves,
 * and layouts that come with a new snapshot, recompute the pair from the buffer's tokens and store
 * it with the snapshot it was found in. GetTags translates those stored spans into whatever
 * snapshot is requested. A reference count shared by the owners decides when Dispose detaches the
 * events and removes the instance from the view's properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

namespace PHP.VisualStudio.Language.Editor.Braces
{
    /// <summary>
    /// Marks the brace at the caret (the one after the caret first, then the one before it) and its matching brace.
    /// One instance per view is shared by several owners: each AddRef needs a matching Dispose.
    /// </summary>
    internal sealed class HighlightBracesTagger : ITagger<TextMarkerTag>, IDisposable
    {
        readonly ITextView _view;
        readonly ITextBuffer _buffer;
        /// <summary>
        /// Starts at zero and the constructor does not raise it, so every owner, the creator
        /// included, calls AddRef for its Dispose to count toward zero.
        /// </summary>
        int _refs;
        bool _disposed;

        /// <summary>The two highlighted braces in the snapshot they were found in, or <c>null</c>.</summary>
        SnapshotSpan[] _braces;

        static readonly TextMarkerTag s_Marker = new TextMarkerTag("bracehighlight");

        public HighlightBracesTagger(ITextView view, ITextBuffer buffer)
        {
            ExceptionUtils.ThrowIfNull(view);
            ExceptionUtils.ThrowIfNull(buffer);

            _view = view;
            _buffer = buffer;

            view.Caret.PositionChanged += OnCaretPositionChanged;
            view.LayoutChanged += OnLayoutChanged;

            UpdateAtCaretPosition();
        }

        public void AddRef()
        {
            Interlocked.Increment(ref _refs);
        }

        void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            UpdateAtCaretPosition();
        }

        void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // a text change relayouts the view; the braces are found again in the new snapshot
            if (e.NewSnapshot != e.OldSnapshot)
            {
                UpdateAtCaretPosition();
            }
        }

        void UpdateAtCaretPosition()
        {
            if (_disposed)
                return;

            // HasValue is false when the caret cannot be mapped into _buffer, for example when it
            // sits in another buffer of the view; braces then stays null and any old highlight is
            // cleared.
            var caret = _view.Caret.Position.Point.GetPoint(_buffer, PositionAffinity.Successor);
            SnapshotSpan[] braces = null;

            if (caret.HasValue)
            {
                var point = caret.Value;
                var tokens = _buffer.GetTokens();

                // A negative result means no matching brace, so nothing is highlighted. Otherwise
                // index and pair are token indexes whose spans become the two highlighted spans.
                int pair = GotoBrace.FindBraceNear(tokens, point.Position, out int index, out _);
                if (pair >= 0)
                {
                    braces = new[]
                    {
                        new SnapshotSpan(point.Snapshot, tokens[index].Span.ToVsSpan()),
                        new SnapshotSpan(point.Snapshot, tokens[pair].Span.ToVsSpan()),
                    };
                }
            }

            var prev = _braces;
            _braces = braces;

            // An event is raised only when a pair was or is shown, so moving between two places
            // with no brace raises nothing. The whole snapshot is reported because the old spans
            // may lie anywhere.
            if (prev != null || braces != null)
            {
                var snapshot = _buffer.CurrentSnapshot;
                RaiseTagsChanged(new SnapshotSpan(snapshot, 0, snapshot.Length));
            }
        }

        void RaiseTagsChanged(SnapshotSpan span)
        {
            TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(span));
        }

        #region ITagger

        public IEnumerable<ITagSpan<TextMarkerTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // _braces is read once so the loop works on a single array even if an update replaces
            // the field meanwhile.
            var braces = _braces;
            if (braces == null || spans.Count == 0 || _disposed)
                yield break;

            var snapshot = spans[0].Snapshot;
            // other buffers get no tags
            if (snapshot.TextBuffer != _buffer)
                yield break;

            foreach (var brace in braces)
            {
                // EdgeExclusive keeps text typed right beside a brace out of its span.
                var span = brace.TranslateTo(snapshot, SpanTrackingMode.EdgeExclusive);
                if (spans.IntersectsWith(new NormalizedSnapshotSpanCollection(span)))
                {
                    yield return new TagSpan<TextMarkerTag>(span, s_Marker);
                }
            }
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // The _disposed check stops a late Dispose from pushing the count below zero after
            // teardown.
            if (!_disposed && Interlocked.Decrement(ref _refs) == 0)
            {
                // the next request for this view creates a new tagger
                _view.Properties.RemoveProperty(typeof(HighlightBracesTagger));

                _view.Caret.PositionChanged -= OnCaretPositionChanged;
                _view.LayoutChanged -= OnLayoutChanged;
                _braces = null;
                _disposed = true;
            }
        }

        #endregion
    }
}
