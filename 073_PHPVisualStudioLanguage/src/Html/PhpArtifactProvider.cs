using System;
using System.Collections.Generic;
using System.Text;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using HtmlAgilityPack.Artifacts;
using System.Linq;

namespace PHP.VisualStudio.Language.Html
{
    /// <summary>
    /// Use PHP tokenizer for parsing PHP code within HTML file.
    /// This IArtifactProvider is run each time HtmlDocument is loaded, which works great on smaller files
    /// but on large file may impact both performance and GUI responsiveness.
    /// Further optimizations may be done.
    /// </summary>
    class PhpArtifactProvider : IArtifactProvider
    {
        /// <summary>
        /// Creates new instance of PhpArtifactProvided.
        /// </summary>
        public PhpArtifactProvider() { }

        #region IArtifactProvider Members

        /// <summary>
        /// Artifacts are added in the order the lexer finds them; the collection is sorted
        /// afterwards so later lookups see them by position.
        /// </summary>
        public void GetArtifacts(string text, ArtifactCollection artifactCollection)
        {
            using (var builder = new PhpArtifactsBuilder(text))
            {
                artifactCollection.Add(builder.GetPhpArtifacts());
                artifactCollection.Sort();
            }
        }

        #endregion
    }

    /// <summary>
    /// Serving as a builder for list of PhpArtifacts.
    /// </summary>
    /// <remarks>
    /// As a sub-step of PHP parsing, tokenizer may used because it is faster than parser. Tokenizer is used
    /// to scan for start (i.e. &lt;?php or &lt;?) and following (i.e. ?&gt; or EOF) of embedded PHP code sections
    /// in HTML (or other) files. Moreover, PHP tokenizer does a great job in terms of run-time performance
    /// compared to parser.
    /// </remarks>
    class PhpArtifactsBuilder : IDisposable
    {
        #region Fields

        readonly IList<IArtifact> _artifacts = new List<IArtifact>();

        /// <summary>
        /// Has the builder finished the scanning?
        /// </summary>
        private bool Done { get { return _currentToken == Tokens.EOF; } }

        /// <summary>
        /// Getting next token from tokenizer.
        /// </summary>
        /// <returns>Token that has just been read.</returns>
        private Tokens GetNextToken()
        {
            // The position advances by the previous token's length before reading, so
            // _currentPosition always marks the start of the current token.
            _currentPosition += _currentTokenLength;
            _currentToken = _lexer.GetNextToken();
            _currentTokenLength = _lexer.TokenLength;
            return _currentToken;
        }

        /// <summary>
        /// Scan php code section until closing unbalanced ?&gt; tag or fatal error happens.
        /// </summary>
        /// <param name="endPhp">End index of PHP code section.</param>
        /// <param name="endPhpTokenLength">Length of the token that terminates PHP code section.</param>
        private void PhpCode(out int endPhp, out int endPhpTokenLength)
        {
            Tokens token = _currentToken;
            do
            {
                // On the closing tag, the trailing whitespace the lexer includes in the token is
                // trimmed so the artifact ends right after the tag itself.
                if (token == Tokens.T_CLOSE_TAG)
                {
                    var tokenText = _lexer.TokenText.TrimEnd();
                    endPhp = _currentPosition + tokenText.Length;
                    endPhpTokenLength = tokenText.Length;
                    return;
                }
                token = GetNextToken();
            } while (!Done);

            // Handle the case of EOF
            if (token == Tokens.EOF)
            {
                // Reaching EOF without a closing tag makes the section run to the end of the text,
                // with a zero-length end token.
                endPhp = _currentPosition + _currentTokenLength;
                endPhpTokenLength = 0;
            }
            else
            {
                throw new InvalidOperationException("Php code section isn't properly terminated");
            }
        }

        /// <summary>
        /// To transform php open tag like &lt;?php or &lt;?= to PhpArtifact.
        /// </summary>
        /// <returns>Instance of IArtifact class.</returns>
        private IArtifact OpenPhpTag()
        {
            var start = _currentPosition;
            var startTokenLength = _currentTokenLength;

            int end = 0;
            int endTokenLength = 0;
            // If the token after the open tag matches this value, PhpCode is skipped and end and
            // endTokenLength stay 0.
            if (GetNextToken() != Tokens.T_INLINE_HTML)
                PhpCode(out end, out endTokenLength);

            return new Artifact(start, end, startTokenLength, endTokenLength);
        }

        #endregion
        private readonly LanguageFeatures _features = (LanguageFeatures)131057;
        private readonly Lexer _lexer;
        private Tokens _currentToken;
        private int _currentTokenLength;

        private int _currentPosition;

        #region Construction

        /// <summary>
        /// Creates instance of PhpArtifactsBuilder.
        /// </summary>
        /// <param name="text">Text to be scanned.</param>
        public PhpArtifactsBuilder(string text)
        {
            _lexer = new Lexer(text.AsMemory(), Encoding.UTF8, null, _features, null);
        }

        #endregion

        /// <summary>
        /// Lazily yields one artifact per open tag; iteration must finish before Dispose, because
        /// the lexer is shared state.
        /// </summary>
        public IEnumerable<IArtifact> GetPhpArtifacts()
        {
            do
            {
                var token = GetNextToken();
                // Both the plain open tag and the echo open tag start a PHP section.
                if ((token == Tokens.T_OPEN_TAG) || (token == Tokens.T_OPEN_TAG_WITH_ECHO))
                    yield return OpenPhpTag();
            } while (!Done);
        }

        #region IDisposable Members

        public void Dispose()
        {
            _lexer.Dispose();
        }

        #endregion
    }

    class PhpArtifactCollection : ArtifactCollection
    {
        public PhpArtifactCollection() : base(new PhpArtifactProvider()) { }
    }

}
