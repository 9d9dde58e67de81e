using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LSP.Text
{
    /// <summary>
    /// Implements a projection from source text onto a content text with mapping between.
    /// </summary>
    internal class SimpleTextProjection : BaseTextProjection<ILineBreaks>
    {
        /// <summary>
        /// Holds only line-break data, so it cannot be tracked across edits.
        /// </summary>
        public SimpleTextProjection(IReadOnlyList<ProjectionArtifact> mapping, ILineBreaks source, ILineBreaks content)
            : base(mapping, source, content)
        {
        }
    }
}
