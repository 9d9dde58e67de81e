using System;
using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// A token of the source text.
    /// </summary>
    public interface ISourceToken
    {
        Tokens Token { get; }

        Span Span { get; }

        /// <summary>
        /// Zero-based line of the token start, -1 where unknown.
        /// </summary>
        int Line { get; }
    }

    /// <summary>
    /// Gives the tokens of a source text by their position.
    /// </summary>
    public interface ISourceTokenProvider
    {
        /// <summary>
        /// The first token of kind <paramref name="predicate"/> within <paramref name="span"/>, or <paramref name="default"/>.
        /// </summary>
        ISourceToken GetTokenAt(Span span, Tokens predicate, ISourceToken @default = null);

        /// <summary>
        /// The tokens within <paramref name="span"/>.
        /// </summary>
        IEnumerable<ISourceToken> GetTokens(Span span);

        /// <summary>
        /// The tokens within <paramref name="span"/> that match <paramref name="predicate"/>; <paramref name="default"/> where there are none.
        /// </summary>
        IEnumerable<ISourceToken> GetTokens(Span span, Func<ISourceToken, bool> predicate, IEnumerable<ISourceToken> @default);

        /// <summary>
        /// The text of <paramref name="token"/>, or <paramref name="default"/> where it cannot be read.
        /// </summary>
        string GetTokenText(ISourceToken token, string @default);
    }

    /// <summary>
    /// A token and its position.
    /// </summary>
    public sealed class SourceToken : ISourceToken
    {
        public Tokens Token { get; }

        public Span Span { get; }

        public int Line { get; }

        public TokenCategory Category { get; }

        public SourceToken(Tokens token, Span span, int line, TokenCategory category = TokenCategory.Unknown)
        {
            Token = token;
            Span = span;
            Line = line;
            Category = category;
        }

        public override string ToString() => $"{Token} {Span}";
    }
}
