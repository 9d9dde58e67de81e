using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System;

namespace PHP.VisualStudio.Language.Editor.ComposeLens {
    /// <summary>
    /// Represents an adornment tag for the ComposeLens.
    /// </summary>
    /// <seealso cref="Microsoft.VisualStudio.Text.Editor.IntraTextAdornmentTag" />
    /// <seealso cref="Microsoft.VisualStudio.Text.Tagging.ITagSpan{Microsoft.VisualStudio.Text.Editor.IntraTextAdornmentTag}" />
    internal class ComposeLensTag : IntraTextAdornmentTag, ITagSpan<IntraTextAdornmentTag> {
        /// <summary>
        /// The span is fixed at construction and belongs to one snapshot.
        /// </summary>
        public ComposeLensTag(SnapshotSpan span, ComposeLensAdornment adornment, AdornmentRemovedCallback removalCallback)
            : base(adornment, removalCallback, PositionAffinity.Successor) {
            this.Span = span;
        }

        /// <summary>
        /// Provides the tag as returned by a tagger. Implemented explicitly to
        /// get around a co-variant issue with the Tag property in Microsoft.VisualStudio.Text.Tagging.ITagSpan`1
        /// </summary>
        IntraTextAdornmentTag ITagSpan<IntraTextAdornmentTag>.Tag {
            get {
                // The tag is its own ITagSpan, so one object holds both the span and the
                // adornment, and a tagger can return it directly.
                return this;
            }
        }

        /// <summary>
        /// Gets the span within the <see cref="ITextBuffer"/>.
        /// </summary>
        public SnapshotSpan Span { get; }
    }
}
