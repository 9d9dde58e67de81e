/*
 * Marks, in one buffer, the span that matches the caret position on the other side of a Twig
 * template and generated-PHP split view. One second after construction it finds the split-view
 * margin in the buffer's properties. It then listens for AST changes on the origin buffer, and
 * EnsureMargin hooks the carets of both the origin view and the split view. On each event the
 * caret is mapped through the margin's TwigSpanMapping, the smallest candidate is kept, and the
 * caller-supplied selector turns it into one cached tag on this buffer. TagsChanged is then raised
 * for the whole buffer. Origin-caret moves and AST changes also scroll the view returned by the
 * scroller so the tag is visible.
 */
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser.Compiler;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Twig.Code;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Twig.SplitView;
using Span = Renvilia.PHP.Text.Span;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    internal class TwigSplitViewTagger : ITagger<TextMarkerTag>
    {
        private ITextBuffer _buffer;
        private ITextView _view;
        /// <summary>
        /// Null until EnsureMargin first finds the margin; it is never reset after that.
        /// </summary>
        private ITwigSplitViewMargin _margin;

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// The only highlight this tagger returns. It is replaced on every event and is null when
        /// the last calculation matched nothing.
        /// </summary>
        private ITagSpan<TextMarkerTag> _tag;
        /// <summary>
        /// Picks the pair member whose length FilterSelection compares between candidates.
        /// </summary>
        private Func<KeyValuePair<Span, Span>, Span> _inverse;
        /// <summary>
        /// Picks the pair member that is turned into the tag on _buffer's current snapshot.
        /// </summary>
        private Func<KeyValuePair<Span, Span>, Span> _selector;
        /// <summary>
        /// Called with the margin and true; returns the view to scroll, or null to skip scrolling.
        /// </summary>
        private Func<ITwigSplitViewMargin, bool, ITextView> _scroller;

        private readonly DelayAction _delay = new DelayAction();

        public TwigSplitViewTagger(ITextView view, ITextBuffer buffer, Func<KeyValuePair<Span, Span>, Span> selector, Func<KeyValuePair<Span, Span>, Span> inverse, Func<ITwigSplitViewMargin, bool, ITextView> scroller)
        {
            _view = view;
            _buffer = buffer;
            // The handler is attached before the delay starts. If the margin is still not
            // registered when the delay fires, this tagger attaches no handlers.
            _delay.Elapsed += _delay_Elapsed;
            _delay.InvokeAfter(1000);
            _selector = selector;
            _inverse = inverse;
            _scroller = scroller;
        }

        void _delay_Elapsed(object sender, EventArgs e)
        {
            if (EnsureMargin())
            {
                // Subscribes only when a provider already exists for the origin buffer; the
                // provider itself is not needed here, so it is discarded.
                if (TwigAstProvider.ContainsProvider(_margin.OriginBuffer, out _))
                {
                    TwigAstProvider.GetProvider(_margin.OriginBuffer).AstChanged += TwigSplitViewTagger_AstChanged;
                }
            }
        }

        /// <summary>
        /// One marker instance is shared by every tag this tagger creates.
        /// </summary>
        private TwigHighlightedReferenceTag _marker = new TwigHighlightedReferenceTag();


        /// <summary>
        /// Uses the HighlightGeneratedCode marker format, not the HighlightedReference format used
        /// by the word highlighter.
        /// </summary>
        internal class TwigHighlightedReferenceTag : TextMarkerTag
        {
            public TwigHighlightedReferenceTag()
                : base("MarkerFormatDefinition/HighlightGeneratedCode")
            {
            }
        }

        /// <summary>
        /// An AST change remaps from the origin caret, as if the origin caret had moved.
        /// </summary>
        void TwigSplitViewTagger_AstChanged(object sender, EventArgs e)
        {
            _tag = CalculateTag(true);
            EnsureVisible();
            // The whole buffer is reported because both the old tag and the new tag may lie
            // anywhere in it.
            GuardedOperations.RaiseEvent(this, this.TagsChanged, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(0, _buffer.CurrentSnapshot.Length))));
        }

        private void Original_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            _tag = CalculateTag(true);
            EnsureVisible();
            GuardedOperations.RaiseEvent(this, this.TagsChanged, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(0, _buffer.CurrentSnapshot.Length))));
        }

        /// <summary>
        /// A caret move in the split view maps in the reverse direction and does not call
        /// EnsureVisible.
        /// </summary>
        private void SplitView_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            _tag = CalculateTag(false);
            GuardedOperations.RaiseEvent(this, this.TagsChanged, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(0, _buffer.CurrentSnapshot.Length))));
        }

        private bool EnsureMargin()
        {
            // Because of the short-circuit, TryGetProperty runs only while _margin is null, so the
            // two caret handlers are attached at most once.
            if (_margin == null && _buffer.Properties.TryGetProperty<ITwigSplitViewMargin>(typeof(TwigSplitViewMargin), out _margin))
            {
                _margin.OriginView.Caret.PositionChanged += Original_PositionChanged;
                _margin.ViewHost.TextView.Caret.PositionChanged += SplitView_PositionChanged;
                return true;
            }
            return _margin != null;
        }

        SnapshotPoint? GetOriginalCaretPos()
        {
            // Maps the caret into the buffer with the "Twig Templates" content type in the view's
            // buffer graph; the result is null when the caret cannot be mapped there.
            return _margin.OriginView.Caret.Position.Point.GetPoint(b => b.ContentType.IsOfType("Twig Templates"), PositionAffinity.Predecessor);
        }

        SnapshotPoint? GetSplitViewCaretPos()
        {
            return _margin.ViewHost.TextView.Caret.Position.Point.GetPoint(b => b.ContentType.IsOfType("GeneratedPhp"), PositionAffinity.Predecessor);
        }

        IEnumerable<KeyValuePair<Span, Span>> GetMapping(bool originalCaret)
        {
            // With no mapping, or no caret position that can be mapped, the result is an empty
            // sequence.
            var mapping = _margin.Mapping;
            if (mapping != null)
            {
                if (originalCaret)
                {
                    var pos = GetOriginalCaretPos();
                    if (pos != null)
                    {
                        // An origin caret is looked up with MapAstToText; a split-view caret is
                        // looked up with MapTextToAst.
                        return mapping.MapAstToText(pos.Value.Position);
                    }
                }
                else
                {
                    var pos = GetSplitViewCaretPos();
                    if (pos != null)
                    {
                        return mapping.MapTextToAst(pos.Value.Position);
                    }
                }
            }
            return Enumerable.Empty<KeyValuePair<Span, Span>>();
        }

        /// <summary>
        /// Needs at least one item because First throws on an empty sequence; CalculateTag checks
        /// the length first. The comparison is strict, so ties keep the earliest: inverse lengths
        /// 12, 4, 4 select the second item.
        /// </summary>
        KeyValuePair<Span, Span> FilterSelection(IEnumerable<KeyValuePair<Span, Span>> selection)
        {
            /*
             * There are situations where we are getting too many mapping results.
             * Most probably we are hitting a bug in the PHP tokenizer, but it will escape our radar 
             * as we are not using tokens, we are using AST nodes.
             * Currently we need to filter by selecting the smallest span.
             */
            var smallestSelection = selection.First();
            foreach (var item in selection)
            {
                if (_inverse(item).Length < _inverse(smallestSelection).Length)
                {
                    smallestSelection = item;
                }
            }
            return smallestSelection;
        }


        /// <summary>
        /// Does nothing when there is no tag or no view, or while the view is in layout.
        /// </summary>
        void EnsureVisible()
        {
            var view = _scroller(_margin, true);
            if (_tag != null && view != null && !view.InLayout)
            {
                view.ViewScroller.EnsureSpanVisible(_tag.Span);
            }
        }

        ITagSpan<TextMarkerTag> CalculateTag(bool originalCaret)
        {
            if (EnsureMargin())
            {
                // The candidates are copied to an array so that the emptiness check and
                // FilterSelection's two passes enumerate them only once.
                var selectedMappings = GetMapping(originalCaret).ToArray();
                if (selectedMappings.Length > 0)
                {
                    var selectedMapping = _selector(FilterSelection(selectedMappings));

                    // A span that ends past the current snapshot gives no tag. For example, End
                    // 120 against a 100-character buffer yields null.
                    if (selectedMapping.IsValid && selectedMapping.End <= _buffer.CurrentSnapshot.Length)
                    {
                        return new TagSpan<TextMarkerTag>(new SnapshotSpan(_buffer.CurrentSnapshot, selectedMapping.ToVsSpan()), _marker);
                    }
                }
            }

            return null;
        }

        public IEnumerable<ITagSpan<TextMarkerTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // Returns the single cached tag whatever spans are asked for; nothing is returned
            // when nothing matched.
            var tag = _tag;
            // _tag is read once into a local, so the null check and the returned array use the
            // same value.
            return tag == null ? Enumerable.Empty<ITagSpan<TextMarkerTag>>() : new ITagSpan<TextMarkerTag>[] { tag };
        }

    }
}
