/*
 * Wraps a doc comment's text, turning null into an empty string, and hands it to
 * DocBlockTextParser; the factory exposes this internal class as IDocBlockText.
 */
using System.Collections.Generic;

namespace Renvilia.PHP.DocComments.Text
{
    internal class DocBlockText : IDocBlockText
    {
        public string Content { get; }

        public DocBlockText(string content)
        {
            Content = content ?? string.Empty;
        }

        /// <summary>
        /// Parses again on every call; no result is cached.
        /// </summary>
        public IEnumerable<DocBlockTextToken> Parse()
        {
            return DocBlockTextParser.Parse(Content);
        }
    }

    public static class DocBlockTextFactory
    {
        /// <summary>
        /// Parse the content of the doc comment as text.
        /// </summary>
        public static IDocBlockText Create(string content) => new DocBlockText(content);
    }
}
