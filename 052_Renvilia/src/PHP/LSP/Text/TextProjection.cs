using System.Collections.Generic;
using Renvilia.Text.Snapshot;

namespace Renvilia.PHP.LSP.Text
{
    /// <summary>
    /// Implements a projection from source text onto a content text with mapping between.
    /// </summary>
    internal class TextProjection : BaseTextProjection<ITextSnap>
    {
        /// <summary>
        /// Keeps live snapshots so mapped positions can be tracked to later versions.
        /// </summary>
        public TextProjection(IReadOnlyList<ProjectionArtifact> mapping, ITextSnap source, ITextSnap content)
            : base(mapping, source, content)
        {
        }

        /// <summary>
        /// Clones this instance as <see cref="SimpleTextProjection"/>.
        /// </summary>
        /// <returns></returns>
        public SimpleTextProjection WithoutSnapshots()
        {
            // Drops the snapshots and keeps their line breaks, so the projection no longer refers
            // to the text buffers.
            return new SimpleTextProjection(ProjectionMapping, SourceSnapshot.LineBreaks, ContentSnapshot.LineBreaks);
        }
    }
}
