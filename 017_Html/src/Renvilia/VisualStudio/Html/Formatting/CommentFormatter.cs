using HtmlAgilityPack.Artifacts;
using HtmlAgilityPack;


namespace Renvilia.VisualStudio.Html.Formatting
{
    static class CommentFormatter
    {
        /// <summary>
        /// The comment is only moved to the current indent; its text is not reflowed.
        /// </summary>
        internal static void Format(
            HtmlCommentNode element, 
            ITextRange range, 
            IHtmlFormattingOptions options, 
            HtmlTextBuilder textBuilder)
        {
            textBuilder.IndentForElement();

            // comments are output in the exact format in which they are presented in the input
            string commentText = TextFormatter.SubstringRange(element, range);

            textBuilder.Append(commentText);
        }
    }
}
