#nullable disable
using System.Collections.Generic;
using System.ComponentModel.Design;
using Renvilia.PHP.Text;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Twig.Code;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

namespace Renvilia.VisualStudio.Twig.WordTagger
{
    /// <summary>
    /// Highlights every occurrence of the Twig variable under the caret, using the buffer, AST and
    /// span-mapping helpers that MappedBase provides.
    /// </summary>
    public class TwigWordHighlightTagger : MappedBase, ITagger<TextMarkerTag>
    {
        ITextView _view;
        readonly DelayAction _delay = new DelayAction();

        /// <summary>
        /// Caret moves, buffer edits and AST updates each mark the whole buffer stale at once,
        /// since the highlighted set depends on all three.
        /// </summary>
        public TwigWordHighlightTagger(ITextView view, ITextBuffer buffer) : base(buffer)
        {
            _view = view;
            _ast.AstChanged += TwigWordHighlightTagger_AstChanged;

            _view.Caret.PositionChanged += TwigWordHighlightTagger_PositionChanged;
            _buffer.Changed += TwigWordHighlightTagger_BufferChanged;
        }

        void TwigWordHighlightTagger_PositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            GuardedOperations.RaiseEvent(this, TagsChanged, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(0, _buffer.CurrentSnapshot.Length))));
        }

        void TwigWordHighlightTagger_AstChanged(object sender, System.EventArgs e)
        {
            GuardedOperations.RaiseEvent(this, TagsChanged, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(0, _buffer.CurrentSnapshot.Length))));
        }

        void TwigWordHighlightTagger_BufferChanged(object sender, TextContentChangedEventArgs e)
        {
            GuardedOperations.RaiseEvent(this, TagsChanged, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(0, _buffer.CurrentSnapshot.Length))));
        }

        void AstChanged(object sender, System.EventArgs e)
        {
            _delay.InvokeAfter(100);
        }

        SnapshotPoint? GetCaretPos()
        {
            // Predecessor affinity counts a caret just after a word as being on it; the predicate
            // picks the Twig buffer among those the view maps through, giving null when there is
            // none.
            return _view.Caret.Position.Point.GetPoint(b => b.ContentType.IsOfType("Twig"), Microsoft.VisualStudio.Text.PositionAffinity.Predecessor);
        }

        public event System.EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// Uses the editor's reference-highlight marker format for the highlighted occurrences.
        /// </summary>
        internal class TwigHighlightedReferenceTag : TextMarkerTag
        {
            public TwigHighlightedReferenceTag() : base("MarkerFormatDefinition/HighlightedReference")
            {
            }
        }

        /// <summary>
        /// Requested spans are not consulted: the result depends only on the caret, and one tag
        /// instance is shared by all returned spans.
        /// </summary>
        public IEnumerable<ITagSpan<TextMarkerTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            TwigHighlightedReferenceTag tag = new TwigHighlightedReferenceTag();

            var pos = GetCaretPos();
            if (pos != null)
            {
                // When the caret lies in a projection snapshot it is mapped down to the source
                // buffer, so Token works on positions in the Twig text; otherwise the point is
                // used as is.
                var p = (pos.Value.Snapshot as Microsoft.VisualStudio.Text.Projection.IProjectionSnapshot)?.MapToSourceSnapshot(pos.Value, Microsoft.VisualStudio.Text.PositionAffinity.Predecessor) ?? pos.Value;

                var tok = Token(p);

                if (tok != null)
                {
                    // Only variable nodes are highlighted; any other node, or a name missing from
                    // the Names table, falls through to the empty result.
                    var node = _ast.GetNode(tok.Value.Text, tok.Value.Position) as Completion.TwigVariableNode;
                    if (node != null && _ast.Names.TryGetValue(node.Name, out var instances))
                    {
                        List<Microsoft.VisualStudio.Text.Tagging.ITagSpan<Microsoft.VisualStudio.Text.Tagging.TextMarkerTag>> toRet = new List<Microsoft.VisualStudio.Text.Tagging.ITagSpan<Microsoft.VisualStudio.Text.Tagging.TextMarkerTag>>();
                        foreach (var caret in instances)
                        {
                            // Instances are stored against the template version, so each is
                            // shifted through the edits made since parsing to the top buffer's
                            // current version before mapping.
                            var span = EngineUtils.InVersion(caret, _ast.TemplateVersion, _topBuffer.CurrentSnapshot.Version);
                            var snapshotSpan = MapSpanToContainedBuffer(span); ;
                            // Spans that don't map into this buffer, or that map past its current
                            // end, are dropped rather than tagged.
                            if (snapshotSpan != null && snapshotSpan.Value.Start >= 0)
                            {
                                if (snapshotSpan.Value.Span.End <= _buffer.CurrentSnapshot.Length && snapshotSpan != null)
                                {
                                    toRet.Add(new TagSpan<TextMarkerTag>(snapshotSpan.Value, tag));
                                }
                            }
                        }

                        return toRet;
                    }
                }
            }

            // Returns an empty sequence when nothing is highlighted.
            return new List<ITagSpan<TextMarkerTag>>();
        }
    }
}
