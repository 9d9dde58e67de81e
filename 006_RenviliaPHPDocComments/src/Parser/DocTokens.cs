namespace Renvilia.PHP.DocComments.Parser
{
    /// <summary>
    /// Kinds of <see cref="DocToken"/>: the pieces of a doc comment text.
    /// </summary>
    public enum DocTokens
    {
        /// <summary>No token read yet.</summary>
        Unknown = 0,

        /// <summary><c>/**</c></summary>
        DOC_OPEN,

        /// <summary><c>*/</c></summary>
        DOC_CLOSE,

        /// <summary>The <c>*</c> that begins a comment line.</summary>
        DOC_ASTERISK,

        /// <summary><c>@name</c> at the beginning of a line.</summary>
        DOC_TAG,

        /// <summary>Spaces and tabs.</summary>
        DOC_WHITESPACE,

        /// <summary>A line break.</summary>
        DOC_NEWLINE,

        /// <summary>Text: a word or a piece consumed by a tag.</summary>
        DOC_TEXT,

        /// <summary>An identifier or a qualified name.</summary>
        DOC_IDENTIFIER,

        /// <summary>A type name.</summary>
        DOC_TYPENAME,

        /// <summary>A variable name with its <c>$</c>.</summary>
        DOC_VARIABLE,
    }
}
