/*
 * Artifact collection for Smarty templates that adds its own destructive-edit test on top of the
 * base collection's. An edit counts as destructive when it lands in a tag's opening or closing
 * separator, reaches outside the old or new text, or adds or removes any character used in the
 * comment separators. ReflectTextChange simply defers to the base.
 */
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Editor.Smarty
{
    public class SmartyCodeArtifactCollection : ArtifactCollection
    {
        public SmartyCodeArtifactCollection(IArtifactProcessor artifactProcessor)
            : base(artifactProcessor)
        {

        }

        public SmartyCodeArtifactCollection(IEnumerable<IArtifactProcessor> artifactProcessors)
            : base(artifactProcessors)
        {
            
        }

        /// <summary>
        /// Example with default separators: in "{$x}" an edit at offset 0 hits the opening
        /// separator and returns true. Typing 'y' at offset 2 reaches the fragment check and
        /// returns false, because 'y' is none of '{', '*' or '}'.
        /// </summary>
        public override bool IsDestructiveChange(int start, int oldLength, int newLength, ITextProvider oldText, ITextProvider newText)
        {
            // Inclusion lets a position at an artifact's edge count as inside it; outside any
            // artifact, only the base test can make the edit destructive.
            int itemIdx = GetItemContainingUsingInclusion(start, true);
            if (itemIdx < 0)
            {
                if (base.IsDestructiveChange(start, oldLength, newLength, oldText, newText))
                    return true;
            }
            //span before the opening separator or after the closing separator.
            if (itemIdx >= 0)
            {
                if ((this[itemIdx].Start <= start && start < this[itemIdx].InnerRange.Start) ||
                    (this[itemIdx].End >= start && start > this[itemIdx].InnerRange.End))
                    return true;
            }

            if (start < 0 || start + oldLength > oldText.Length || start + newLength > newText.Length)
                return true;

            //changed text containing comment separator characters
            string oldFragment = oldText.GetText(new TextRange(start, oldLength));
            string newFragment = newText.GetText(new TextRange(start, newLength));
            SmartyCodeArtifactProcessor processor = SmartyCodeArtifactProcessor.GetArtifactProcessor(this);
            if (processor != null)
            {
                bool oldHasSeparator = oldFragment.IndexOfAny((processor.LeftCommentSeparator + processor.RightCommentSeparator).ToCharArray()) >= 0;
                bool newHasSeparator = newFragment.IndexOfAny((processor.LeftCommentSeparator + processor.RightCommentSeparator).ToCharArray()) >= 0;
                return oldHasSeparator | newHasSeparator;
            }
            return false;
        }

        public override IReadOnlyCollection<IArtifact> ReflectTextChange(int start, int oldLength, int newLength)
        {
            return base.ReflectTextChange(start, oldLength, newLength);
        }
    }
}
