/*
 * Replays a buffer's cached Twig tokens to a parser as a token provider, and answers line-break
 * queries for the same buffer. Initialize fetches the cache's tokens for the current snapshot and
 * rewinds the cursor. GetNextToken then walks those tokens, skipping whitespace, while TokenValue
 * and TokenPosition read the token under the cursor. Line breaks are computed lazily from the
 * buffer text and rebuilt whenever the buffer's version changes. That refresh also overwrites the
 * stored version.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser;
using Renvilia.Twig.Parser.Errors;
using Renvilia.VisualStudio.Twig.Code;
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Twig.Errors;
using Microsoft.VisualStudio.Text;
using ParserErrors = Renvilia.Twig.Parser.Errors.Errors;
using PHP = Renvilia.PHP;
using Renvilia.PHP.Errors;
using Span = Renvilia.PHP.Text.Span;
using SemanticValueType = Renvilia.PHP.Syntax.SemanticValueType;

namespace Renvilia.VisualStudio.Twig.Artifacts
{
    internal class TwigCacheLexer : ITokenProvider<SemanticValueType, Span>, ILineBreaks
    {
        /// <summary>
        /// Tokens for _version, walked by _index.
        /// </summary>
        Renvilia.VisualStudio.Twig.Code.TwigToken[] _tokens;
        int _index;
        ITextSnapshot _version;

        #region ILineBreaks

        private readonly ITextBuffer _buffer;
        private ILineBreaks _lines;

        #endregion

        #region ILexer

        private TwigErrorSink Errors => _errors;

        public TwigErrorSink _errors = new TwigErrorSink();

        public TwigCacheLexer(ITextBuffer buffer)
        {
            _buffer = buffer;
            Initialize();
        }

        public void Initialize()
        {
            _tokens = TwigTokenCache.GetInstance(_buffer).GetTokensCopy((_version = _buffer.CurrentSnapshot));
            // Set to -1 so that the pre-increment in GetNextToken reads index 0 first.
            _index = -1;
            // Errors from an earlier pass are discarded.
            _errors = new TwigErrorSink();
        }

        public ITextSnapshot Version => _version;

        #endregion

        #region ITokenProvider<SemanticValueType, Span>

        public SemanticValueType TokenValue
        {
            get
            {
                // Before the first GetNextToken, or after the last token, this returns the default
                // value instead of indexing out of range.
                if (_index < 0 || _index >= _tokens.Length)
                {
                    return default(SemanticValueType);
                }
                else
                {
                    return _tokens[_index].Value;
                }
            }
        }

        public Span TokenPosition
        {
            get
            {
                if (_index < 0 || _index >= _tokens.Length)
                {
                    return Span.Invalid;
                }
                else
                {
                    return _tokens[_index].Position.ToPhpSpan();
                }
            }
        }

        /// <summary>
        /// Always empty; ReportError reads the token's own Text instead.
        /// </summary>
        public string TokenText => string.Empty;

        /// <summary>
        /// Null converts to an empty ReadOnlyMemory, so TokenTextSpan is an empty span.
        /// </summary>
        public System.ReadOnlyMemory<char> TokenSource => null;

        public System.ReadOnlySpan<char> TokenTextSpan => TokenSource.Span;

        public PHP.Ast.DocBlock.IDocBlock DocComment
        {
            // No doc comments are tracked, and the setter ignores its value.
            get => null;
            set { }
        }

        #endregion

        #region ITokenProvider<SemanticValueType,Span>

        public int GetNextToken()
        {
            // Whitespace and line-break tokens are skipped, so the parser receives only the
            // others. Once the array is exhausted, 0 is returned.
            while (++_index < _tokens.Length)
            {
                var type = _tokens[_index].Token;
                if (!IsIgnoredToken(type))
                {
                    return (int)type;
                }
            }
            return 0;
        }

        private static bool IsIgnoredToken(TwigTokens t)
        {
            switch (t)
            {
                case TwigEditorTokens.Space:
                case TwigEditorTokens.Tab:
                case TwigEditorTokens.ControlReturn:
                case TwigEditorTokens.NewLine:
                case TwigEditorTokens.FormFeed:
                    return true;
            }

            return false;
        }

        public void ReportError(string[] expectedTokens)
        {
            // Records a syntax error at the current token's position using that token's text. It
            // uses an empty string when the cursor is out of range.
            _errors.Error(TokenPosition, ParserErrors.SyntaxError, _index >= 0 && _index < _tokens.Length ? _tokens[_index].Text : string.Empty);
        }

        #endregion


        private ILineBreaks CurrentLines
        {
            get
            {
                var current = _buffer.CurrentSnapshot;
                // Rebuilds when nothing is cached yet or when the buffer has moved to a new
                // version number.
                if (_lines == null || _version == null || _version.Version != current.Version)
                {
                    _version = current;
                    _lines = PHP.Text.LineBreaks.Create(current.GetText());
                }
                return _lines;
            }
        }

        public int Count => CurrentLines.Count;

        public int TextLength => CurrentLines.TextLength;

        public int EndOfLineBreak(int index) => CurrentLines.EndOfLineBreak(index);

        public bool TryGetLineAtPosition(int position, out int line) => CurrentLines.TryGetLineAtPosition(position, out line);
    }

}
