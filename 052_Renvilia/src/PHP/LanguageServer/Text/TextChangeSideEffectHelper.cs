using System;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using TextChange = Renvilia.LanguageServer.Protocol.TextDocumentContentChangeEvent;

namespace Renvilia.PHP.LanguageServer.Text;

/// <summary>
/// Provides information about a change and whether braces or tokens (or both) have changed.
/// </summary>
internal static class TextChangeSideEffectHelper
{
    /// <summary>
    /// Simple register for data containing
    /// </summary>
    public struct StateRegister
    {
        public int n;
        public int position;
        public TextChangeSideEffect changeEffect;
    }

    /// <summary>
    /// Gets array of window of tokens before change applied.
    /// </summary>
    /// <param name="tokens">Destination stack buffer.</param>
    /// <param name="doc">The document.</param>
    /// <param name="changes">Set of changes.</param>
    /// <returns>The array of tokens before change occurs and number of elements in the arrays.</returns>
    public static StateRegister GetStateAt(Span<TokenInfo> tokens, PhpTextDocument doc, TextChange[] changes)
    {
        // Side effects are only worked out for a single edit whose text is at most 8 characters;
        // otherwise the default register has n of 0, which GetEffect reports as Destructive.
        if (changes.Length == 1 && changes[0].Text.Length <= 8)
        {
            // If the start does not map into the projection, the default register is returned.
            if ((doc.TextMapping).TryMapFromSource(changes[0].range.GetValueOrDefault().Start, out var mappedStart))
            {
                (doc.TextMapping).TryMapFromSource(changes[0].range.GetValueOrDefault().End, out var mappedEnd);
                return GetStateAt(tokens, doc.TokensBuffer, mappedStart, mappedEnd);
            }
        }

        return default;
    }

    /// <summary>
    /// Gets array of window of tokens before change applied.
    /// </summary>
    /// <param name="tokens">Destination stack buffer.</param>
    /// <param name="buffer">Token buffer.</param>
    /// <param name="fromOffset">Offset to start projection from.</param>
    /// <param name="toOffset">Offset to terminate projection at.</param>
    /// <returns>Structure containing the window of tokens before change occurs in <paramref name="tokens"/> and number of elements in <see cref="StateRegister.n"/>.</returns>
    public static StateRegister GetStateAt(
        Span<TokenInfo> tokens,
        TokensBuffer buffer, int fromOffset, int toOffset = -1)
    {
        var effect = TextChangeSideEffect.None;
        // The scan starts one token before the one holding the character ahead of the edit, moving
        // back past whitespace so the window begins on a real token.
        var i = buffer.FindTokenAt(fromOffset - 1) - 1;
        while (i > 0 && buffer[i].IsWhitespace)
            --i;

        int n;
        // Whitespace tokens do not use a slot, so the window holds up to tokens.Length
        // non-whitespace tokens.
        for (n = 0; n < tokens.Length;)
        {
            var t = buffer[i++];
            // A default token marks the end of the buffer.
            if (t.Token == default)
                break;

            // Brace tokens that start before the edit end count as changed braces; the window is a
            // non-empty range only when toOffset is past fromOffset.
            if (toOffset > fromOffset &&
                t.Span.Start < toOffset)
            {
                switch (t.Token)
                {
                    case (Tokens)'(':
                    case (Tokens)')':
                    case (Tokens)'[':
                    case (Tokens)']':
                    case (Tokens)'{':
                    case (Tokens)'}':
                        effect |= TextChangeSideEffect.BracesDiffer;
                        break;
                }
            }

            if (!t.IsWhitespace)
                tokens[n++] = t;
        }

        return new StateRegister() { n = n, position = fromOffset, changeEffect = effect };
    }

    /// <summary>
    /// Calcules <see cref="TextChangeSideEffect"/> based on position in token stream and.
    /// When the return value is <see cref="TextChangeSideEffect.Destructive"/> then all bets are off.
    /// Usefull for CFG/AST validation.
    /// </summary>
    /// <param name="buffer">The token stream buffer.</param>
    /// <param name="tokens">The token window.</param>
    /// <param name="ppState">State registered before the change was applied.</param>
    /// <returns><see cref="TextChangeSideEffect"/> value. If non zero token stream might have invalidated.</returns>
    public static TextChangeSideEffect GetEffect(Span<TokenInfo> tokens, TokensBuffer buffer, StateRegister ppState)
    {
        // An empty window, as from the default register, cannot be compared.
        if (ppState.n <= 0)
            return TextChangeSideEffect.Destructive; // cannot deconstruct this single change

        var tokens1 = tokens;
        Span<TokenInfo> tokens2 = stackalloc TokenInfo[tokens1.Length];
        // Passing the same offset twice makes the range empty, so this scan never adds
        // BracesDiffer by itself.
        var ppState2 = GetStateAt(tokens2, buffer, ppState.position, ppState.position);

        // A different count or start means the window moved, so the token streams cannot be lined
        // up.
        if (ppState.n != ppState2.n || tokens[0].Span.Start != tokens2[0].Span.Start)
            return TextChangeSideEffect.Destructive;

        var effect = ppState.changeEffect | ppState2.changeEffect;

        for (var i = 0; i < ppState.n && effect != TextChangeSideEffect.Destructive; ++i)
        {
            var t1 = tokens1[i];
            var t2 = tokens2[i];

            if (t1.Token != t2.Token)
            {
                // assume token stream or at least token types differ
                effect |= TextChangeSideEffect.TokensDiffer;
                if (IsBrace(t1) || IsBrace(t2))
                {
                    effect |= TextChangeSideEffect.BracesDiffer;
                }
            }
            else if (t1.Span.Length != t2.Span.Length)
            {
                // as per assumption, tokens with token type match differ (may be a literal interpolation, identifier or something...)
                effect |= TextChangeSideEffect.TokensDiffer;
            }
        }

        return effect;
    }

    /// <summary>
    /// Only curly braces count here; round and square ones are detected only in the pre-edit scan.
    /// </summary>
    private static bool IsBrace(TokenInfo a) => a.Token == (Tokens)'{' || a.Token == (Tokens)'}';
}
