using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LSP.Text
{
    /// <summary>
    /// Implements a projection from source text onto a content text with mapping between.
    /// </summary>
    internal class BaseTextProjection<TSnapshot> : ITextProjection
        where TSnapshot : ILineBreaks
    {
        public TSnapshot SourceSnapshot { get; }
        /// <summary>
        /// Explicit implementations expose the typed snapshots through the untyped interface.
        /// </summary>
        ILineBreaks ITextProjection.SourceSnapshot => SourceSnapshot;

        public TSnapshot ContentSnapshot { get; }
        ILineBreaks ITextProjection.ContentSnapshot => ContentSnapshot;

        public IReadOnlyList<ProjectionArtifact> ProjectionMapping { get; }

        /// <summary>
        /// Source and content are required; an empty mapping is allowed, and only a null one means
        /// identity.
        /// </summary>
        public BaseTextProjection(IReadOnlyList<ProjectionArtifact> mapping, TSnapshot source, TSnapshot content)
        {
            ProjectionMapping = mapping;
            SourceSnapshot = source ?? throw new System.ArgumentNullException(nameof(source));
            ContentSnapshot = content ?? throw new System.ArgumentNullException(nameof(content));
        }
    }
}
