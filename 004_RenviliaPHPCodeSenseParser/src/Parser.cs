using Renvilia.PHP.CodeSense.Parser.Rules;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.CodeSense.Parser;

internal sealed class Parser
{
    /// <summary>
    /// Gets the <see cref="CodeSenseContext"/> representing the current state of editor services at a particular location
    /// within the codebase.
    /// </summary>
    public CodeSenseContext Context { get; }

    /// <summary>
    /// Gets a list of parsed tokens.
    /// </summary>
    public IReadOnlyList<TokenInfo> TokenList => this._tokens;

    /// <summary>
    /// Index into <see cref="TokenList"/>.
    /// </summary>
    public TokenInfo this[int index] => this._tokens[index];

    /// <summary>
    /// Tokens buffer.
    /// </summary>
    private readonly TokensBuffer _tokens;

    /// <summary>
    /// Keyed by symbol name; a symbol may have several alternative rules.
    /// </summary>
    private readonly ILookup<string, BaseRule> _rules;

    public Parser(CodeSenseContext context, TokensBuffer tokens, ILookup<string, BaseRule> rules)
    {
        if (tokens == null || tokens == null || rules == null) { throw new ArgumentNullException(); }
        this.Context = context;
        this._tokens = tokens;
        this._rules = rules;
    }

    /// <summary>
    /// Walks backwards from index and matches symbol against its rules or, for a terminal name,
    /// against the token itself. On success, index points just before the match and span covers all
    /// consumed tokens.
    /// </summary>
    public bool TryParse(string symbol, ref int index, out object value, out Span span)
    {
        while (true)
        {
            // Rules are tried in lookup order and the first one giving a non-null value wins; a
            // null value counts as a failure.
            foreach (BaseRule rule in _rules[symbol])
            {
                // Each rule works on a copy, so a failed rule leaves index untouched for the next
                // one.
                int curr = index;
                if (rule.TryParse(this, ref curr, out value) && value != null)
                {
                    // Rules move curr leftwards, so curr + 1 is the leftmost token consumed and
                    // index the rightmost; joining their spans covers the whole match.
                    span = CombineSafe(this[curr + 1].Span, this[index].Span);
                    index = curr;
                    return true;
                }
            }

            // Rules are tried before the literal match, so a terminal with its own rules can still
            // match as a plain token.
            if (IsTerminal(symbol) && symbol == this[index].Token.ToString())
            {
                span = this[index].Span;
                // Post-decrement reads the matched token's text, then steps index to the token
                // before it.
                value = GetTokenText(index--);
                return true;
            }

            // Whitespace and comments are skipped leftwards, and every rule is retried at the new
            // position.
            if (IsWhitespace(this[index].Token) && index-- > 0)
            {
                continue;
            }

            break;
        }

        span = Span.Invalid;
        value = null;
        return false;
    }

    /// <summary>
    /// An invalid span gives way to the other; e.g. [4,7) with [10,12) gives [4,12).
    /// </summary>
    private static Span CombineSafe(Span a, Span b) => a.IsValid ? (b.IsValid ? Span.FromBounds(Math.Min(a.Start, b.Start), Math.Max(a.End, b.End)) : a) : b;

    private static bool IsWhitespace(Tokens token) => token == Tokens.T_WHITESPACE || token == Tokens.T_COMMENT || token == Tokens.T_DOC_COMMENT;

    /// <summary>
    /// Terminal names are token enum names such as "T_STRING"; "T_" alone does not count.
    /// </summary>
    private static bool IsTerminal(string symbol) => symbol.Length > 2 && symbol[0] == 'T' && symbol[1] == '_';

    /// <summary>
    /// Gets a <see cref="string"/> representing the text contents of the specified token.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <returns>The token text.</returns>
    public string GetTokenText(TokenInfo token) => this._tokens.GetText(token.Span);

    /// <summary>
    /// Gets a <see cref="string"/> representing the text contents of the specified token.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <returns>The token text.</returns>
    public ReadOnlySpan<char> GetTokenTextSpan(TokenInfo token) => this.GetTokenText(token).AsSpan();

    /// <summary>
    /// Gets a <see cref="string"/> representing the text contents of the specified token.
    /// </summary>
    /// <param name="index">The token index.</param>
    /// <returns>The token text.</returns>
    public string GetTokenText(int index) => this.GetTokenText(this[index]);

    /// <summary>
    /// Gets a <see cref="string"/> representing the text contents of the specified token.
    /// </summary>
    /// <param name="index">The token index.</param>
    /// <returns>The token text.</returns>
    public ReadOnlySpan<char> GetTokenTextSpan(int index) => this.GetTokenTextSpan(this[index]);

    /// <summary>
    /// Tokens that may stand as a name in code-completion contexts, contextual keywords included.
    /// </summary>
    public static bool IsIdentifier(Tokens token)
    {
        switch (token)
        {
            case Tokens.T_STRING:

            case Tokens.T_START_HEREDOC:
            case Tokens.T_NOWDOC:

            case Tokens.T_ARRAY:

            case Tokens.T_STATIC:
            case Tokens.T_NULL:
            case Tokens.T_TRUE:
            case Tokens.T_FALSE:

            // contextual keywords:

            case Tokens.T_SET:          //asymmetric visibility
            case Tokens.T_GET:          // property/hook
            case Tokens.T_PRIVATE:      //visibility
            case Tokens.T_PROTECTED:    // visiblity
            case Tokens.T_PUBLIC:       //visibility
            case Tokens.T_MATCH:

            // OBSOLETE
            case Tokens.T_LIST:

            case Tokens.T_IDENTIFIER:

            case Tokens.T_ENUM:
            case Tokens.T_TYPE:
            case Tokens.T_READONLY:

            case Tokens.T_NAME_RELATIVE:
                return true;

            default:
                return false;
        }
    }
}
