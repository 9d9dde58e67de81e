/*
 * Represents one delimited Smarty block as a code artifact named "Smarty", where the separator
 * lengths mark its delimiters. It also lets callers test whether an artifact is one of these.
 */
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Renvilia.VisualStudio.Smarty.Artifacts
{
    public class SmartyArtifact : Artifact
    {
        public SmartyArtifact(ITextRange range, int leftLength, int rightLength)
            : base(ArtifactTreatAs.Code, range, leftLength, rightLength, "Smarty", AdditionalContentInclusion.Outside, true)
        {

        }

        public static bool IsSmartyArtifact(IArtifact artifact)
        {
            return artifact is SmartyArtifact;
        }
    }
}
