namespace Renvilia.PHP.DocComments.Parser
{
    /// <summary>
    /// Tokens of a PHPDoc type name, produced by <see cref="TypeNameLexer"/>.
    /// </summary>
    public enum TypeNameToken
    {
        /// <summary>End of the text, also the value of no token.</summary>
        EOF = 0,

        /// <summary>A character that starts no other token.</summary>
        Unknown,

        /// <summary>Spaces and tabs.</summary>
        Whitespace,

        /// <summary>A line break with the following indentation and the leading <c>*</c> of a doc comment line.</summary>
        DocCommentNewLine,

        /// <summary><c>// ...</c> up to the end of the line, or <c>/* ... */</c>.</summary>
        Comment,

        /// <summary>A name, possibly qualified or with dashes: <c>\Foo\Bar</c>, <c>class-string</c>.</summary>
        Identifier,

        /// <summary>A quoted string, quotes included.</summary>
        StringLiteral,

        /// <summary>A number, possibly negative.</summary>
        NumberLiteral,

        /// <summary><c>|</c></summary>
        PIPE,

        /// <summary><c>&amp;</c></summary>
        AMP,

        /// <summary><c>?</c></summary>
        QUESTION,

        /// <summary><c>!</c></summary>
        EXCLAMATION,

        /// <summary><c>=</c></summary>
        EQ,

        /// <summary><c>:</c></summary>
        COLON,

        /// <summary><c>::</c></summary>
        DoubleColon,

        /// <summary><c>*</c></summary>
        ASTERISK,

        /// <summary><c>&lt;</c></summary>
        LT,

        /// <summary><c>&gt;</c></summary>
        GT,

        /// <summary><c>{</c></summary>
        LBRACE,

        /// <summary><c>}</c></summary>
        RBRACE,

        /// <summary><c>[</c></summary>
        LBRACKET,

        /// <summary><c>]</c></summary>
        RBRACKET,

        /// <summary><c>(</c></summary>
        LPAREN,

        /// <summary><c>)</c></summary>
        RPAREN,

        /// <summary><c>,</c></summary>
        COMMA,

        /// <summary><c>$</c></summary>
        DOLLAR,

        /// <summary><c>...</c></summary>
        ELLIPSIS,
    }
}
