using System.Collections.Generic;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Renvilia.PHP.Editor.Language;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Renvilia.VisualStudio.Editor.Htmlx.Artifacts
{
    /// <summary>
    /// Represents a artifact that should be parsed with a contained language parser.
    /// </summary>
    public class LanguageArtifact : Artifact
    {
        /// <summary>
        /// Flag indicating whether default language seperators should be included in the projection
        /// </summary>
        public bool IncludeSeparatorsInProjection { get; }

        /// <summary>
        /// Additional code to prepend to the artifact code.
        /// </summary>
        public string Prepend { get; set; }

        /// <summary>
        /// Additional code to append to the artifact code.
        /// </summary>
        public string Append { get; set; }

        /// <summary>
        /// Colours of words of the block's language by word ("" colours the whole block), or null.
        /// </summary>
        public Dictionary<string, EditorWordColor> WordColors { get; set; }

        /// <summary>
        /// Creates a new instance of a language artifact whose separators go into the projection.
        /// </summary>
        public LanguageArtifact(ITextRange outerRange, int leftLength, int rightLength)
            : this(outerRange, leftLength, rightLength, true)
        {
        }
        /// <summary>
        /// Creates a new instance of a language artifact.
        /// </summary>
        public LanguageArtifact(ITextRange outerRange, int leftLength, int rightLength, bool includeSeparatorsInProjection)
            : this(outerRange, leftLength, rightLength, rightLength == 0, includeSeparatorsInProjection)  // default IncludeChangesAfter to match .NET constructors
        {
        }
        /// <summary>
        /// Creates a new instance of a language artifact.
        /// </summary>
        public LanguageArtifact(ITextRange outerRange, int leftLength, int rightLength, bool includeChangesAfter, bool includeSeparatorsInProjection)
            : base(ArtifactTreatAs.Text, outerRange, leftLength, rightLength, null, includeChangesAfter ? AdditionalContentInclusion.After : AdditionalContentInclusion.None, true)
        {
            // Stored separately from the base artifact; the base constructor always gets true for
            // its final argument.
            IncludeSeparatorsInProjection = includeSeparatorsInProjection;
        }
    }
}
