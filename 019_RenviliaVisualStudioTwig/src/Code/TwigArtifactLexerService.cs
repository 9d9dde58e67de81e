/*
 * Feeds the Twig parser from tokens already held by the artifacts, rather than relexing the
 * buffer. TwigArtifactLexer flattens every TwigArtifact's token list, in collection order, into
 * one stream. It serves that stream through the parser's token-provider interface. Syntax errors
 * are reported into a TwigErrorSink against the snapshot given to Initialize, which must be called
 * before GetNextToken. EmptyLineBreaks answers line and column lookups from the buffer's current
 * text.
 */
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Span = Renvilia.PHP.Text.Span;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Count and TextLength always report zero. Position lookups are delegated to line breaks built
    /// from the buffer's latest snapshot.
    /// </summary>
    internal class EmptyLineBreaks : Renvilia.PHP.Text.ILineBreaks
    {
        ITextBuffer _buffer;
        Renvilia.PHP.Text.ILineBreaks _lines;
        ITextVersion _version;

        public EmptyLineBreaks(ITextBuffer buffer)
        {
            _buffer = buffer;
            this.RefreshLineBreaks();
        }

        void RefreshLineBreaks()
        {
            // The line table is rebuilt from the full text only when the buffer has moved to a
            // newer version. Otherwise the cached one is reused.
            if (_version == null || _version.VersionNumber < _buffer.CurrentSnapshot.Version.VersionNumber)
            {
                _version = _buffer.CurrentSnapshot.Version;
                _lines = Renvilia.PHP.Text.LineBreaks.Create(_buffer.CurrentSnapshot.GetText());
            }
        }

        public int Count => 0;

        public int TextLength => 0;

        public int EndOfLineBreak(int index)
        {
            this.RefreshLineBreaks();
            return _lines.EndOfLineBreak(index);
        }

        public void GetLineColumnFromPosition(int position, out int line, out int column)
        {
            this.RefreshLineBreaks();
            _lines.GetLineColumnFromPosition(position, out line, out column);
        }

        public int GetLineFromPosition(int position)
        {
            this.RefreshLineBreaks();
            return _lines.GetLineFromPosition(position);
        }
    }

    internal class TwigArtifactLexer : ITokenProvider<SemanticValueType, Span>
    {
        private IEnumerator<TwigArtifactToken> _artifactTokens;
        private ArtifactCollection _artifacts;
        private TwigErrorSink _errors;
        private ITextSnapshot _version;

        public TwigArtifactLexer(ArtifactCollection artifacts, TwigErrorSink errors)
        {
            _artifacts = artifacts;
            _errors = errors;
        }

        public void Initialize(ITextSnapshot version)
        {
            if (_artifacts != null)
            {
                // Only TwigArtifact entries contribute. Their tokens are concatenated in the order
                // the collection yields the artifacts.
                _artifactTokens = _artifacts.OfType<TwigArtifact>().SelectMany(a => a.Tokens).GetEnumerator();
            }
            else
            {
                // With no collection, the first GetNextToken call finds no token and returns EOF.
                _artifactTokens = TwigArtifactToken.EmptyTokens.GetEnumerator();
            }
            _version = version;
        }

        public SemanticValueType TokenValue => _artifactTokens.Current.Value;

        public Span TokenPosition => _artifactTokens.Current.Position.ToPhpSpan();

        /// <summary>
        /// Text is always empty here. ReportError takes the text from the current artifact token
        /// instead.
        /// </summary>
        public string TokenText => String.Empty;

        public PHPDocBlock DocBlock { get; set; }

        public int GetNextToken()
        {
            return _artifactTokens.MoveNext() ? (int)_artifactTokens.Current.Token : (int)TwigTokens.EOF;
        }

        public void ReportError(string[] expectedTokens)
        {
            // The expected-token list is not used. The error records the current token's position
            // and text as a generic syntax error.
            _errors.Error(TokenPosition, _version, Renvilia.Twig.Parser.Errors.Errors.SyntaxError, _artifactTokens.Current.Text);
        }
    }
}
