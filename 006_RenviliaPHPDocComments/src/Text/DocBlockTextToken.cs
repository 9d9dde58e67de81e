/*
 * Holds one piece of parsed doc text. Kind and span are fixed at construction, while Text, Lang
 * and Url are mutable fields that the parser sets as needed; Empty tokens carry only a span.
 */
using Renvilia.PHP.Text;

namespace Renvilia.PHP.DocComments.Text
{
    /// <summary>
    /// Token of the doc comment text.
    /// </summary>
    public struct DocBlockTextToken
    {
        public readonly DocBlockTextTokens Token;

        public readonly Span Span;

        public string Text;

        public string Lang;

        public string Url;

        public DocBlockTextToken(DocBlockTextTokens token, Span span, string text = null)
        {
            Token = token;
            Span = span;
            this.Text = text;
            Lang = null;
            Url = null;
        }

        public static DocBlockTextToken Empty(Span span) => new DocBlockTextToken(DocBlockTextTokens.Empty, span, null);
    }
}
