using System;
using Renvilia.PHP.Ast.DocBlock;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A source of tokens for a parser.
    /// </summary>
    /// <typeparam name="TValue">Type of the semantic value of a token.</typeparam>
    /// <typeparam name="TSpan">Type of the token position.</typeparam>
    public interface ITokenProvider<TValue, TSpan>
    {
        /// <summary>
        /// Reads the next token.
        /// </summary>
        /// <returns>The token, <c>0</c> at the end of the input.</returns>
        int GetNextToken();

        /// <summary>
        /// Semantic value of the current token.
        /// </summary>
        TValue TokenValue { get; }

        /// <summary>
        /// Position of the current token.
        /// </summary>
        TSpan TokenPosition { get; }

        /// <summary>
        /// Text of the current token.
        /// </summary>
        string TokenText { get; }

        /// <summary>
        /// Text of the current token, without allocating a string.
        /// </summary>
        ReadOnlySpan<char> TokenTextSpan { get; }

        /// <summary>
        /// The last doc comment read and not taken yet; the parser sets it to <c>null</c> once it takes it.
        /// </summary>
        IDocBlock DocComment { get; set; }

        /// <summary>
        /// Reports a syntax error at the current token.
        /// </summary>
        /// <param name="expectedTokens">Names of the tokens that could have come instead.</param>
        void ReportError(string[] expectedTokens);
    }
}
