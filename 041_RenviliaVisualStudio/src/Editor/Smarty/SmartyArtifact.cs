using Renvilia.PHP.Nodes;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.VisualStudio.Text.Tagging;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    /// <summary>
    /// Artifact implementation for Smarty
    /// </summary>
    public class SmartyArtifact : Artifact
    {
        string _text;

        public string OriginalText { get { return _text; } }

        /// <summary>
        /// Used for intellisense usage
        /// Do not use further in code as it is an expensive operation.
        /// </summary>
        public Dictionary<string, INode> Variables = new Dictionary<string, INode>();
        public List<ITagSpan<ErrorTag>> Errors = new List<ITagSpan<ErrorTag>>();

        /// <summary>
        /// With rightLength 0 the tag is unterminated, so trailing content is included in the inner
        /// range.
        /// </summary>
        public SmartyArtifact(ITextRange range, int leftLength, int rightLength, string text)
            : base(ArtifactTreatAs.Unknown, range, leftLength, rightLength, null,
            rightLength == 0 ? AdditionalContentInclusion.InnerRange : AdditionalContentInclusion.None, true)
        {
            ClassificationType = "Smarty";
            _text = text;
        }

        public static bool IsSmartyArtifact(IArtifact artifact)
        {
            return artifact is SmartyArtifact;
        }
    }
}
