using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LSP.Text;

/// <summary>
/// Projection of a source text onto its content.
/// </summary>
internal interface ITextProjection
{
    /// <summary>
    /// Line breaks of the original text, for mapping positions back to it.
    /// </summary>
    ILineBreaks SourceSnapshot { get; }

    ILineBreaks ContentSnapshot { get; }

    /// <summary>
    /// Mapping entries that tie content ranges to source ranges.
    /// </summary>
    IReadOnlyList<ProjectionArtifact> ProjectionMapping { get; }
}
