using Renvilia.VisualStudio.Editor.Htmlx;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Text;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Smarty.Artifacts
{
    public class SmartyArtifactCollection : ArtifactCollection
    {
        public SmartyArtifactCollection(IArtifactProcessor artifactProcessor) : base(artifactProcessor)
        {

        }

        public SmartyArtifactCollection(IEnumerable<IArtifactProcessor> artifactProcessors) : base(artifactProcessors)
        {

        }

        /// <summary>
        /// Determines whether a provided region includes a destructive change.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="oldLength">Length of the old.</param>
        /// <param name="newLength">Length of the new.</param>
        /// <param name="oldText">The old text.</param>
        /// <param name="newText">The new text.</param>
        /// <returns>
        /// 	<c>true</c> if the change includes a destructive change; <c>false</c> if the change does not include one.
        /// </returns>
        public override bool IsDestructiveChange(int start, int oldLength, int newLength, ITextProvider oldText, ITextProvider newText)
        {
            int outside;
            // See if an Artifact exists where this change happened.
            outside = GetItemContainingUsingInclusion(start, true);

            // If the Artifact does not exist we are not in the span of an artifact then use base logic.
            if (outside < 0 &&
                base.IsDestructiveChange(start, oldLength, newLength, oldText, newText))
                return true;

            // An edit that touches the opening or closing delimiter of an artifact changes its
            // extent, so the artifacts must be rebuilt.
            if (outside >= 0)
            {
                // See if the change happened on the inner boundaries of the artifact, rendering it a destructive change.
                if ((this[outside].Start <= start && start < this[outside].InnerRange.Start) ||
                    (this[outside].End >= start && start > this[outside].InnerRange.End))
                    return true;
            }

            // We want to return TRUE if the new length is too long or short.
            if (start < 0 || start + oldLength > oldText.Length ||
                start + newLength > newText.Length)
                return true;

            // The range checks above keep these reads within both texts.
            string oldSubstring = oldText.GetText_Workaround(start, oldLength);
            string newSubstring = newText.GetText_Workaround(start, newLength);

            // If this is a Smarty artifact capture {* *}.
            SmartyArtifactProcessor processor = SmartyArtifactProcessor.GetArtifactProcessor(this);
            if (processor != null)
            {
                // Any character of a comment delimiter in the removed or inserted text may open or
                // close a comment, so such an edit is treated as destructive. With "{" and "}"
                // that is any of "{", "*" or "}".
                bool spansStyleStart = oldSubstring.IndexOfAny((processor.LeftCommentSeparator + processor.RightCommentSeparator).ToCharArray()) >= 0;
                bool spansStyleEnd = newSubstring.IndexOfAny((processor.LeftCommentSeparator + processor.RightCommentSeparator).ToCharArray()) >= 0;

                return spansStyleStart || spansStyleEnd;
            }

            return false;
        }
    }
}
