using System.Collections.Generic;

namespace Renvilia.PHP.DocComments.Text
{
    /// <summary>
    /// Text of a doc comment (summary or tag description) that can be split into formatting tokens.
    /// </summary>
    public interface IDocBlockText
    {
        /// <summary>
        /// The text, never <c>null</c>.
        /// </summary>
        string Content { get; }

        /// <summary>
        /// Splits <see cref="Content"/> into tokens in source order.
        /// </summary>
        IEnumerable<DocBlockTextToken> Parse();
    }
}
