/*
 * Writes an artifact node into the shared HtmlTextBuilder. The start tag text, code and any end
 * tag are passed through AppendCompleteText, so their own line breaks become builder newlines.
 * Indentation is added only before the start tag and the end tag.
 */
using HtmlAgilityPack;

namespace Renvilia.VisualStudio.Html.Formatting
{
    class ArtifactFormatter
    {
        private const LineBreaks DefaultLineBreaks = LineBreaks.None;

        public static void Format(HtmlTextBuilder textBuilder, HtmlArtifactNode artifactNode)
        {
            textBuilder.SoftLineBreaks(LineBreaksUtils.LineBreaksBeforeTag(DefaultLineBreaks));

            textBuilder.IndentForElement();

            textBuilder.AppendCompleteText(artifactNode.StartTagText);
            textBuilder.AppendCompleteText(artifactNode.Code);

            var artifactEndTagText = artifactNode.EndTagText;
            // A null or empty end tag writes nothing, not even indentation.
            if (!string.IsNullOrEmpty(artifactEndTagText))
            {
                textBuilder.IndentForElement();
                textBuilder.AppendCompleteText(artifactEndTagText);
            }


            textBuilder.SoftLineBreaks(LineBreaksUtils.LineBreaksAfterTag(DefaultLineBreaks));
        }
    }
}
