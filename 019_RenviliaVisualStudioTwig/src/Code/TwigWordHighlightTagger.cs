/*
 * Highlights every occurrence of the Twig variable under the caret. A caret move, a buffer edit or
 * an AST change from the buffer's TwigAstProvider makes it raise TagsChanged for the whole buffer,
 * and GetTags then recomputes everything with nothing cached. It maps the caret into the Twig
 * template buffer and finds the token there through the HTML artifact collection. The AST provider
 * resolves that token to a node, and a TwigVariableNode's name is looked up in the provider's
 * Names table. Each span recorded for that name is moved to the current snapshot version before it
 * becomes a tag.
 */
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.Nodes;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Provides Highlighted tagging for Twig variables
    /// </summary>
    public class TwigWordHighlightTagger : ITagger<TextMarkerTag>
    {
        /// <summary>
        /// The Artifact Collection
        /// </summary>
        private Func<Microsoft.WebTools.Languages.Html.Artifacts.ArtifactCollection> _artifactsGetter;

        /// <summary>
        /// The text buffer
        /// </summary>
        private ITextBuffer _buffer;

        /// <summary>
        /// The text view
        /// </summary>
        private ITextView _view;

        /// <summary>
        /// Occurs when the tags change.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        private readonly DelayAction _delay = new DelayAction();

        /// <summary>
        /// Initializes a new instance of the <see cref="TwigWordHighlightTagger"/> class.
        /// </summary>
        /// <param name="view">The text view</param>
        /// <param name="buffer">The text buffer</param>
        public TwigWordHighlightTagger(ITextView view, ITextBuffer buffer, Func<Microsoft.WebTools.Languages.Html.Artifacts.ArtifactCollection> artifactsGetter)
        {
            _view = view;
            _buffer = buffer;
            _artifactsGetter = artifactsGetter;
            // The provider is fetched directly, so one must already exist for this buffer when the
            // tagger is constructed.
            TwigAstProvider.GetProvider(_buffer).AstChanged += TwigWordHighlightTagger_AstChanged;
            _view.Caret.PositionChanged += TwigWordHighlightTagger_PositionChanged;
            _buffer.Changed += TwigWordHighlightTagger_BufferChanged;
        }

        /// <summary>
        /// Each of the three handlers reports the whole buffer, because the set of highlighted
        /// occurrences can change anywhere.
        /// </summary>
        void TwigWordHighlightTagger_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            this.TagsChanged.RaiseEvent(this, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Span(0, _buffer.CurrentSnapshot.Length))));
        }

        void TwigWordHighlightTagger_AstChanged(object sender, EventArgs e)
        {
            this.TagsChanged.RaiseEvent(this, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Span(0, _buffer.CurrentSnapshot.Length))));
        }

        void TwigWordHighlightTagger_BufferChanged(object sender, TextContentChangedEventArgs e)
        {
            this.TagsChanged.RaiseEvent(this, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Span(0, _buffer.CurrentSnapshot.Length))));
        }

        private void AstChanged(object sender, EventArgs e)
        {
            _delay.InvokeAfter(100);
        }

        SnapshotPoint? GetCaretPos()
        {
            // Returns null when the caret cannot be mapped into a buffer with the "Twig Templates"
            // content type; GetTags then returns no tags.
            return _view.Caret.Position.Point.GetPoint(b => b.ContentType.IsOfType("Twig Templates"), PositionAffinity.Predecessor);
        }

        /// <summary>
        /// Gets the highlighted references of the Twig variable under the caret.
        /// </summary>
        public IEnumerable<ITagSpan<TextMarkerTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // The provider and the snapshot are fetched on every call, and the recorded spans are
            // moved to this one snapshot.
            var astProvider = TwigAstProvider.GetProvider(_buffer);
            // A single tag instance is shared by all spans returned by this call.
            var highlightTag = new TwigHighlightedReferenceTag();
            var snapshot = _buffer.CurrentSnapshot;
            INode node;
            var position = GetCaretPos();
            if (position != null)
            {
                var token = _artifactsGetter().TryGetToken(position.Value, true);
                if (token != null)
                {
                    // Only a TwigVariableNode leads to highlights; any other node, or null, falls
                    // through to the empty result.
                    node = astProvider.GetNode(token.Value.Text, token.Value.Position);
                    TwigVariableNode variable = node as TwigVariableNode;

                    List<Span> spanList;
                    // A variable name with no entry in Names also gives the empty result.
                    if (variable != null && astProvider.Names.TryGetValue(variable.Name, out spanList))
                    {
                        var spans2 = new List<ITagSpan<TextMarkerTag>>();
                        foreach (Span s in spanList)
                        {
                            // Moves the span from the template version the provider analysed to
                            // the version of the snapshot being tagged.
                            var s2 = s.InVersion(astProvider.TemplateVersion.Version, snapshot.Version);
                            // Spans outside the snapshot are dropped instead of being passed to
                            // SnapshotSpan, which rejects out-of-range spans.
                            if (s2.Start >= 0 && s2.End <= snapshot.Length)
                                spans2.Add(new TagSpan<TextMarkerTag>(new SnapshotSpan(snapshot, s2), highlightTag));
                        }
                        return spans2;
                    }
                }
            }
            // Returning an empty list when the caret is not on a known variable.
            return new List<ITagSpan<TextMarkerTag>>();
        }

        /// <summary>
        /// Uses the HighlightedReference marker format, unlike the split-view tagger's
        /// HighlightGeneratedCode.
        /// </summary>
        internal class TwigHighlightedReferenceTag : TextMarkerTag
        {
            public TwigHighlightedReferenceTag()
                : base("MarkerFormatDefinition/HighlightedReference")
            {
            }
        }
    }
}
