using System;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Reads the tokens of another provider and keeps the last one, with data of its own that a derived
    /// class gives for each token (for example its <see cref="TokenCategory"/>), in <see cref="Current"/>.
    /// </summary>
    /// <typeparam name="TLexer">The provider of the tokens.</typeparam>
    /// <typeparam name="TData">The data kept with each token.</typeparam>
    public abstract class ReinterpretingLexer<TLexer, TData> : ITokenProvider<SemanticValueType, Span>
        where TLexer : class, ITokenProvider<SemanticValueType, Span>
    {
        /// <summary>
        /// A token read, with its position, text and data.
        /// </summary>
        public readonly struct TokenSnapshot
        {
            public readonly Tokens Token;
            public readonly TData Data;
            public readonly Span TokenPosition;
            public readonly ReadOnlyMemory<char> TokenSource;
            public readonly SemanticValueType TokenValue;

            public TokenSnapshot(Tokens token, TData data, Span position, ReadOnlyMemory<char> source, SemanticValueType value)
            {
                Token = token;
                Data = data;
                TokenPosition = position;
                TokenSource = source;
                TokenValue = value;
            }
        }

        /// <summary>
        /// The provider of the tokens.
        /// </summary>
        protected readonly TLexer _provider;

        /// <summary>
        /// Language version and options of the code.
        /// </summary>
        public LanguageFeatures Features { get; }

        /// <summary>
        /// The last token read; before the first one its token is <see cref="Tokens.EOF"/>.
        /// </summary>
        public TokenSnapshot Current { get; private set; }

        protected ReinterpretingLexer(TLexer provider, LanguageFeatures features)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            Features = features;
        }

        /// <summary>
        /// Gets the data of <paramref name="token"/>, just read by <see cref="_provider"/>; <see cref="Current"/>
        /// still holds the token before it.
        /// </summary>
        protected abstract TData ResolveTokenData(Tokens token);

        int ITokenProvider<SemanticValueType, Span>.GetNextToken()
        {
            var token = (Tokens)_provider.GetNextToken();
            var data = ResolveTokenData(token);
            var source = _provider is Lexer lexer ? lexer.TokenSource : _provider.TokenText.AsMemory();
            Current = new TokenSnapshot(token, data, _provider.TokenPosition, source, _provider.TokenValue);
            return (int)token;
        }

        public SemanticValueType TokenValue => Current.TokenValue;

        public Span TokenPosition => Current.TokenPosition;

        public string TokenText => Current.TokenSource.ToString();

        public ReadOnlySpan<char> TokenTextSpan => Current.TokenSource.Span;

        public IDocBlock DocComment
        {
            get => _provider.DocComment;
            set => _provider.DocComment = value;
        }

        public void ReportError(string[] expectedTokens) => _provider.ReportError(expectedTokens);
    }
}
