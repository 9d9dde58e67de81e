using System;
using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language.Ast;

/// <summary>
/// Passes the lexer's tokens to the parser and collects what the parser skips: the PHP open and
/// close tags, the line and block comments and the directives written in comments
/// (<c>// region</c>, <c>phpcs:</c>, ...). The doc blocks are the ones the nodes factory created.
/// </summary>
public sealed class TokensCollection : ITokenProvider<SemanticValueType, Span>
{
    readonly ITokenProvider<SemanticValueType, Span> _lexer;
    readonly IDocBlocksContainer? _docBlocks;

    readonly List<(Span, Span)> _openTags = new();
    readonly List<Span> _lineComments = new();
    readonly List<Span> _blockComments = new();
    readonly List<CodeCommentDirective> _directives = new();

    public TokensCollection(ITokenProvider<SemanticValueType, Span> lexer, IDocBlocksContainer? docBlocks)
    {
        _lexer = lexer ?? throw new ArgumentNullException(nameof(lexer));
        _docBlocks = docBlocks;
    }

    public int GetNextToken()
    {
        var token = _lexer.GetNextToken();
        switch ((Tokens)token)
        {
            case Tokens.T_OPEN_TAG:
            case Tokens.T_OPEN_TAG_WITH_ECHO:
                // the closing tag is filled in when it comes; a file may end without it
                _openTags.Add((_lexer.TokenPosition, Span.Invalid));
                break;

            case Tokens.T_CLOSE_TAG:
                if (_openTags.Count != 0 && !_openTags[_openTags.Count - 1].Item2.IsValid)
                {
                    _openTags[_openTags.Count - 1] = (_openTags[_openTags.Count - 1].Item1, _lexer.TokenPosition);
                }
                break;

            case Tokens.T_COMMENT:
                var text = _lexer.TokenTextSpan;
                var span = _lexer.TokenPosition;
                if (text.StartsWith("/*".AsSpan(), StringComparison.Ordinal))
                {
                    _blockComments.Add(span);
                }
                else
                {
                    _lineComments.Add(span);
                }

                if (CodeCommentDirectiveParser.TryParser(text, span, out var directive))
                {
                    _directives.Add(directive);
                }
                break;
        }

        return token;
    }

    public SemanticValueType TokenValue => _lexer.TokenValue;

    public Span TokenPosition => _lexer.TokenPosition;

    public string TokenText => _lexer.TokenText;

    public ReadOnlySpan<char> TokenTextSpan => _lexer.TokenTextSpan;

    public IDocBlock DocComment
    {
        get => _lexer.DocComment;
        set => _lexer.DocComment = value;
    }

    public void ReportError(string[] expectedTokens) => _lexer.ReportError(expectedTokens);

    /// <summary>
    /// The collected comments; later tokens do not change the returned collection.
    /// </summary>
    public ICodeComments ToImmutableCollection() => new Comments(
        _openTags.ToArray(),
        _lineComments.ToArray(),
        _blockComments.ToArray(),
        _directives.ToArray(),
        _docBlocks?.PhpDocBlocks ?? Array.Empty<IDocBlock>());

    sealed class Comments : ICodeComments
    {
        public Comments((Span, Span)[] openTags, Span[] lineComments, Span[] blockComments, CodeCommentDirective[] directives, IReadOnlyList<IDocBlock> docBlocks)
        {
            PhpOpenTags = openTags;
            PhpLineComments = lineComments;
            PhpBlockComments = blockComments;
            Directives = directives;
            PhpDocBlocks = docBlocks;
        }

        public (Span, Span)[] PhpOpenTags { get; }

        public IReadOnlyList<Span> PhpLineComments { get; }

        public IReadOnlyList<CodeCommentDirective> Directives { get; }

        public IReadOnlyList<Span> PhpBlockComments { get; }

        public IReadOnlyList<IDocBlock> PhpDocBlocks { get; }
    }
}
