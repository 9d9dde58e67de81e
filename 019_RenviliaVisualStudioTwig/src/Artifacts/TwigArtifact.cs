/*
 * Marks a Twig region of an HTML buffer as a code artifact named "Twig", with the given left and
 * right delimiter lengths. IsTwigArtifact tells Twig artifacts apart from other artifacts by their
 * type.
 */
namespace Renvilia.VisualStudio.Twig.Artifacts
{
    using Microsoft.VisualStudio.Text;
    using Microsoft.WebTools.Languages.Html.Artifacts;
    using Microsoft.WebTools.Languages.Shared.Text;
    
    public class TwigArtifact : Artifact
    {
        public TwigArtifact(ITextSnapshot version, ITextRange range, int leftLength, int rightLength) : base(ArtifactTreatAs.Code, range, leftLength, rightLength, "Twig", AdditionalContentInclusion.LeftSeparator, true)
        {
            
        }


        public static bool IsTwigArtifact(IArtifact artifact)
        {
            return artifact is TwigArtifact;
        }
    }
}
