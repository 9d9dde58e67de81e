/*
 * Turns Twig syntax errors into editor error tags. Errors come from two places: each TwigArtifact
 * in the buffer's artifact collection, and the error sink of the buffer's syntax tree provider.
 * Both are mapped from the snapshot they were recorded in to the snapshot being tagged. A change
 * to the tree raises TagsChanged for the whole buffer, so the editor asks for tags again.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.WebTools.Languages.Html.Artifacts;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Twig.Code
{
    internal class TwigErrorTagger : ITagger<ErrorTag>
    {
        private Func<ArtifactCollection> _artifactsGetter;
        private TwigAstProvider _ast;
        private ITextBuffer _buffer;

        public TwigErrorTagger(Func<ArtifactCollection> artifactsGetter, ITextBuffer buffer)
        {
            _artifactsGetter = artifactsGetter;
            _buffer = buffer;
            _ast = TwigAstProvider.GetProvider(buffer);
            _ast.AstChanged += _ast_AstChanged;
        }

        /// <summary>
        /// Covers the full current snapshot, from 0 to its length, because the changed errors may
        /// lie anywhere.
        /// </summary>
        void _ast_AstChanged(object sender, EventArgs e)
        {
            var handler = TagsChanged;
            if (handler != null)
                handler(this, new SnapshotSpanEventArgs(new SnapshotSpan(this._buffer.CurrentSnapshot, new Span(0, this._buffer.CurrentSnapshot.Length))));
        }

        public List<ITagSpan<ErrorTag>> ErrorTags(List<TwigErrorSink.ErrorInstance> errors, ITextSnapshot snapshot)
        {
            // Errors with an invalid span are skipped. The rest are moved from their recorded
            // version to the target snapshot's version and labelled with the formatted message.
            return
                (from e in errors
                where e.Span.IsValid
                select Error(new SnapshotSpan(snapshot, e.Span.InVersion(e.Version.Version, snapshot.Version)), e.ToString())
                ).ToList();
        }

        private ITagSpan<ErrorTag> Error(SnapshotSpan span, string msg)
        {
            return new TagSpan<ErrorTag>(
                span,
                new ErrorTag("syntax error", msg));
        }

        public IEnumerable<ITagSpan<ErrorTag>> GetErrors(SnapshotSpan span)
        {
            // The span only supplies the snapshot; all errors are returned whatever their
            // position.
            return Enumerable.Concat(from a in this._artifactsGetter()
                                     where a is TwigArtifact
                                     from ITagSpan<ErrorTag> err in ErrorTags(((TwigArtifact)a).Errors, span.Snapshot)
                                     select err,
                                     this.ErrorTags(_ast.Errors.Errors, span.Snapshot));
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
        
        public IEnumerable<ITagSpan<ErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // A null or empty span collection yields no tags.
            if (spans != null && spans.Count > 0)
            {
                List<ITagSpan<ErrorTag>> errors = new List<ITagSpan<ErrorTag>>();

                foreach (SnapshotSpan span in spans)
                    errors.AddRange(this.GetErrors(span));

                return errors;
            }

            return Enumerable.Empty<ITagSpan<ErrorTag>>();
        }


        public void Dispose()
        {
        }
    }
}
