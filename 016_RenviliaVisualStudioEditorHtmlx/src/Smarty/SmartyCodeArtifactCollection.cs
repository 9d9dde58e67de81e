/*
 * Artifact collection for Smarty buffers that decides when an edit forces the Smarty artifacts to
 * be rebuilt instead of shifted. Edits on an artifact boundary and edits reaching outside either
 * text are destructive. So is any edit whose old or new text contains a comment delimiter
 * character.
 */
using Microsoft.WebTools.Languages.Html.Artifacts;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    using Microsoft.VisualStudio.Text;
    using System.Collections.Generic;
    using Microsoft.WebTools.Languages.Shared.Text;

    public class SmartyCodeArtifactCollection : ArtifactCollection
    {
        public SmartyCodeArtifactCollection(IArtifactProcessor artifactProcessor) : base(artifactProcessor)
        {
        }

        public override bool IsDestructiveChange(int start, int oldLength, int newLength, ITextProvider oldText, ITextProvider newText)
        {
            // Looks for an artifact containing the edit start, with inclusion on. The base rules
            // are consulted only when no artifact contains it.
            var index = GetItemContainingUsingInclusion(start, true);
            if (index < 0 && base.IsDestructiveChange(start, oldLength, newLength, oldText, newText))
            {
                return true;
            }
            if (index >= 0)
            {
                // An edit exactly at an artifact's start or end can alter its delimiters, so it is
                // treated as destructive.
                if (this[index].Start == start || this[index].End == start)
                {
                    return true;
                }
            }
            if (start < 0 || start + oldLength > oldText.Length || start + newLength > newText.Length)
            {
                return true;
            }
            var oldStr = oldText.GetText(new TextRange(start, oldLength));
            var newStr = newText.GetText(new TextRange(start, newLength));
            var processor = SmartyCodeArtifactProcessor.GetArtifactProcessor(this);
            if (processor != null)
            {
                // Checks single characters, not whole separators. With the default delimiters the
                // set is "{**}", so inserting or deleting any one brace or asterisk is
                // destructive.
                var destructiveCommenting = oldStr.IndexOfAny((processor.LeftCommentSeparator + processor.RightCommentSeparator).ToCharArray()) >= 0;
                var constructiveCommenting = newStr.IndexOfAny((processor.LeftCommentSeparator + processor.RightCommentSeparator).ToCharArray()) >= 0;
                return destructiveCommenting || constructiveCommenting;
            }
            return false;
        }

        public override IReadOnlyCollection<IArtifact> ReflectTextChange(int start, int oldLength, int newLength)
        {
            return base.ReflectTextChange(start, oldLength, newLength);
        }
    }
}
