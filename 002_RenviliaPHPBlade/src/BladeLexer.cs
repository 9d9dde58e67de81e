/*
 * Scans Blade template text in one forward pass and yields tokens only for Blade and PHP syntax:
 * directives, echo and comment delimiters, component attributes, and PHP open and close tags.
 * Plain HTML text is not emitted, so consumers work with the gaps between token spans. Tokenize
 * drives the loop with three pieces of state: `at`, which is non-negative inside a PHP block;
 * `expected`, the closing token an open echo or comment awaits; and the State struct. State feeds
 * HTML lying between Blade tokens to an HTML scanner on demand, so choices such as skipping `@`
 * inside an unquoted attribute value depend on the HTML context reached so far.
 */
using Renvilia.Html;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;
using System.Collections.Generic;
using System.Text;
using static Renvilia.Html.SimpleHtmlScaner;

namespace Renvilia.PHP.Blade
{
    /// <summary>
    /// Provides an extremely shallow reader of the Laravel Blade template language.
    /// </summary>
    public static class BladeLexer
    {
        /// <summary>
        /// Lists Blade, PHP and line-break markers. GetTriggers hands out this same array instance,
        /// and Tokenize does not read it.
        /// </summary>
        private static readonly string[] s_triggers = { "@", "{{", "}}", "{!!", "!!}", "{{--", "--}}", "(", ")", "\r\n", "<?php", "?>" };
        
        public static string[] GetTriggers() => s_triggers;

        /// <summary>
        /// Passed by ref, so the helpers' changes to html_from, the scanner and the last tag name
        /// persist across calls within one Tokenize run.
        /// </summary>
        private struct State
        {
            public string source;

            /// <summary>
            /// The first source position not yet fed to the HTML scanner. Tokenize moves it past
            /// each Blade token so Blade syntax never reaches the scanner.
            /// </summary>
            public int html_from;
            public SimpleHtmlScaner html_scanner;
            public Text.Span html_tag_span; // last seen HTML tag name
        }

        /// <summary>
        /// Feeds the source between html_from and `to` to the HTML scanner and remembers the last
        /// tag name it sees. It then moves html_from to `to` so the same text is not scanned twice.
        /// When nothing new lies before `to`, it returns the scanner's current state without
        /// rescanning.
        /// </summary>
        static HtmlState InitializeHtmlState(ref State state, int to)
        {
            if (state.html_from < to)
            {
                state.html_scanner.Initialize(state.source, state.html_from, to, 0);

                while (state.html_scanner.TokensAvailable)
                {
                    var token = state.html_scanner.GetNextToken();
                    if (token.Category == HtmlTokenCategory.TagName)
                    {
                        state.html_tag_span = token.Span;
                    }
                }
            }

            state.html_from = to;

            return state.html_scanner.State;
        }

        /// <summary>
        /// Yields an empty span when no tag name has been seen yet.
        /// </summary>
        static ReadOnlySpan<char> GetHtmlTagCurrentName(ref State state) => state.html_tag_span.IsValid ? state.source.AsSpan(state.html_tag_span) : default;

        /// <summary>
        /// Matches component tags such as `x-alert` or `livewire:counter`; only inside these does
        /// Tokenize look for `:attr` tokens.
        /// </summary>
        static bool IsComponentTagName(ReadOnlySpan<char> tagName)
        {
            return tagName.StartsWith("x-".AsSpan(), StringComparison.Ordinal) || tagName.StartsWith("livewire:".AsSpan(), StringComparison.Ordinal);
        }

        /// <summary>
        /// `expected` acts as a filter: EOL lets any type match, otherwise the text is consumed
        /// only when `type` equals it. So `}}` yields TextClose only while `{{` or `@{{` is open,
        /// not while `{!!` awaits RawTextClose. On failure `at` is left untouched.
        /// </summary>
        static bool TryConsume(string source, string text, ref int at, BladeTokenType type, out BladeToken token, BladeTokenType expected = BladeTokenType.EOL)
        {
            if (expected == BladeTokenType.EOL || expected == type)
            {
                if (source.AsSpan(at).StartsWith(text.AsSpan(), StringComparison.Ordinal))
                {
                    int start = at;
                    at += text.Length;
                    token = new BladeToken(type, start, text.Length);
                    return true;
                }
            }

            token = default;
            return false;
        }

        /// <summary>
        /// Tries to consume a Blade directive (e.g. <c>@something</c>, <c>@something(...)</c>)
        /// </summary>
        /// <returns>Returns <c>true</c> if a match was found.</returns>
        static bool TryConsumeTag(string source, ref int at, out Text.Span tagspan, out Text.Span argspan)
        {
            // x walks ahead while `at` moves only on success. The returned tag span includes the
            // `@`.
            int x = at;

            if (x < source.Length)
            {
                if (source[x++] == '@')
                {
                    int x2 = x;

                    // Parse type
                    while (x < source.Length && char.IsLetter(source[x]))
                        x++;

                    if (x2 < x) // did match any alpha characters
                    {
                        // Save Tag span
                        tagspan = Text.Span.FromBounds(at, x);

                        // Skip whitespace
                        int y = x;
                        // Tabs and spaces may separate the name from `(`. Without an argument
                        // list, x stays at the name's end and the whitespace is left unconsumed.
                        while (y < source.Length && source[y].IsTabOrSpace())
                            y++;

                        // Parse optional arguments (...)
                        if (TryConsumeTagArgument(source, ref y, '(', ')', out argspan))
                        {
                            x = y;
                        }
                        else
                        {
                            argspan = Text.Span.Invalid;
                        }

                        // The character after the name or arguments must end the directive. For
                        // `@if($a) x` the tag is `@if`, the arguments are `($a)`, and the space
                        // terminates it. For `@h1x` the name is `h`, and the digit `1` is neither
                        // punctuation nor symbol, so no tag is consumed.
                        char terminator = (x < source.Length) ? source[x] : '\0';
                        if (terminator == '\0' || terminator.IsTabOrSpace() || terminator.IsNewLineCharacter() || char.IsPunctuation(terminator) || char.IsSymbol(terminator))
                        {
                            at = x;
                            return true;
                        }
                    }
                }
            }
            
            tagspan = argspan = Text.Span.Invalid;
            return false;
        }

        static bool TryConsumeTagArgument(string source, ref int at, char opening, char closing, out Text.Span span)
        {
            span = Text.Span.Invalid;

            int x = at;
            // Needs the opening character plus at least one more character.
            if (x + 1 < source.Length)
            {
                if (source[x] == opening)
                {
                    // An empty pair such as `()`, or `""` for a quoted attribute value, is taken
                    // without lexing.
                    if (source[x + 1] == closing)
                    {
                        // ()
                        at = x + 2;
                        span = Text.Span.FromBounds(x, at);
                        return true;
                    }
                    else
                    {
                        // (something)
                        using (Lexer lexer = new Lexer(source.AsMemory(x + 1), Encoding.UTF8, null, LanguageFeatures.Php84Set, null, x + 1, Lexer.LexicalStates.ST_IN_SCRIPTING, null))
                        {
                            // The PHP lexer starts just after the opening character with its
                            // offset set to that position, so token spans are source positions.
                            // `open` counts nested parentheses, and the loop ends once they
                            // balance and the character right after the last token is `closing`.
                            // For `(foo(1))` the lexer reads `foo(1))`; after the inner `)` open
                            // is 0 and the next character is the outer `)`, so the span covers all
                            // eight characters.
                            int open = 0;
                            Text.Span last;
                            do
                            {
                                var t = lexer.GetNextToken();
                                switch (t)
                                {
                                    // Reaching end of input or a lexer error before the closing
                                    // character means no argument is consumed.
                                    case Tokens.EOF:
                                    case Tokens.T_ERROR:
                                        // ignore broken tokens
                                        return false;
                                    case Tokens.T_LPAREN: open++; break;
                                    case Tokens.T_RPAREN: open--; break;
                                }

                                last = lexer.TokenSpan;

                            } while (open != 0 || (last.End >= source.Length) || (source[last.End] != closing));

                            // The span runs from the opening character through the closing one,
                            // and `at` moves just past it.
                            span = Text.Span.FromBounds(at, last.End + 1);
                            at = span.End;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        static bool TryConsumeAttribute(string source, ref int at, out Text.Span attrspan, out Text.Span valspan)
        {
            attrspan = valspan = Text.Span.Invalid;

            int x = at;
            // A component attribute must follow whitespace, and reading source[x - 1] needs x > 0.
            // A second colon right after the first disqualifies the match.
            if (x + 1 < source.Length && x > 0 && char.IsWhiteSpace(source[x - 1]))
            {
                if (source[x++] == ':' && source[x] != ':')
                {
                    // Parse :attribute_name
                    while (x < source.Length && char.IsLetter(source[x]))
                        x++;

                    // The name is letters only and needs at least one letter, so a lone `:` fails.
                    if (x <= at + 1)
                        return false;

                    // Save Attribute span
                    attrspan = Text.Span.FromBounds(at, x);

                    // Skip whitespace
                    while (x < source.Length && source[x] == ' ')
                        x++;

                    if (x < source.Length)
                    {
                        // Any character other than `=` after the name makes this a valueless
                        // attribute. That character is left for the caller, since `at` is then set
                        // from attrspan.
                        if (source[x++] == '=')
                        {
                            // Skip whitespace
                            while (x < source.Length && source[x] == ' ')
                                x++;

                            // Parse optional attribute value 'string' | "string"
                            if (x < source.Length)
                            {
                                char valchar = source[x];
                                // The value must be quoted and is lexed as PHP between the quotes,
                                // so for `:type="$t"` the value span covers `"$t"`. An `=`
                                // followed by an unquoted or unlexable value rejects the whole
                                // attribute.
                                if ((valchar == '\'' || valchar == '"') && TryConsumeTagArgument(source, ref x, valchar, valchar, out valspan))
                                {
                                    at = x;
                                    return true;
                                }
                            }

                            return false;
                        }
                    }

                    // valueless attribute ":attribute_name"
                    at = attrspan.End;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Parse input text spans of HTML, PHP and Blade tags.
        /// </summary>
        /// <param name="source">Valid, non-null source to parse.</param>
        /// <param name="allowStandaloneAtToken">
        /// Whether standalone <c>@</c> tokens (outside of directive names) should be emitted as 
        /// separate <see cref="BladeTokenType.At"/> tokens instead of <see cref="BladeTokenType.HTML"/>.
        /// Set to <c>true</c> for Blade block parsing, where <see cref="BladeBlockType.FourAts"/> 
        /// (<c>@@@@</c>) is supported. Leave as <c>false</c> (default) for general HTML tokenization.
        /// </param>
        /// <returns>A <see cref="IEnumerable{BladeToken}"/> to enumerate source tokens.</returns>
        public static IEnumerable<BladeToken> Tokenize(string source, bool allowStandaloneAtToken = false)
        {
            // Because this is an iterator, nothing runs, including the empty check, until
            // enumeration starts.
            State state = new State { source = source };
            if (string.IsNullOrEmpty(state.source))
                yield break;

            // -1 means outside a PHP block. After `<?php` it holds the position just past the open
            // tag, which blocks Blade recognition until `?>`.
            int at = -1;
            // EOL means no echo or comment is open; otherwise it names the closing token that may
            // end it.
            BladeTokenType expected = BladeTokenType.EOL;
            state.html_scanner = new SimpleHtmlScaner().Initialize(string.Empty, 0);
            state.html_from = 0;
            state.html_tag_span = Text.Span.Invalid;

            int i = 0;
            while (i < state.source.Length)
            {
                var x = i;
                var c = state.source[i];
                BladeToken token;

                switch (c)
                {
                    case '@':
                        if (i < state.source.Length && at < 0)
                        {
                            // `@@` is stepped over without a token, so the text after it is not
                            // taken as a directive.
                            if (TryConsume(state.source, "@@", ref i, BladeTokenType.HTML, out token, BladeTokenType.EOL))
                            {
                                // TryConsume already advanced i by two, so i now sits two past x,
                                // and the end of loop increment does not run because of continue.
                                i = x + 2;
                                continue;
                            }
                            else if (expected == BladeTokenType.EOL && InitializeHtmlState(ref state, x) == HtmlState.NoQuoteAttributeValue)
                            {
                                // we're in HTML tag and attribute does not expect text
                                // do not consume
                            }
                            else if (TryConsume(state.source, "@{{", ref i, BladeTokenType.TextOpen, out token, BladeTokenType.EOL))
                            {
                                // `@{{` yields a three-character TextOpen token and awaits `}}`
                                // like a plain echo.
                                expected = BladeTokenType.TextClose;
                                yield return token;
                                continue;
                            }
                            else if (TryConsumeTag(state.source, ref i, out var tagspan, out var argspan))
                            {
                                // A directive resets expected and moves html_from past its
                                // arguments, so text like `($a)` in `@if($a)` is kept out of the
                                // HTML scanner.
                                expected = BladeTokenType.EOL;
                                state.html_from = (argspan.IsValid ? argspan.End : tagspan.End);
                                yield return new BladeToken(BladeTokenType.Tag, tagspan, argspan);
                                continue;
                            }
                            else if (allowStandaloneAtToken)
                            {
                                // This could be a single @ that is used randomly in texts - e.g. emails written in Blade.
                                // There's a possibility we're going to render an invalid syntax, but don't bother;
                                //           let's assume it's common and quite an edge case (except @@if / @@(something)).
                                state.html_from = ++i;
                                expected = BladeTokenType.EOL;
                                // The token starts at the `@` itself, because i has already moved
                                // past it.
                                yield return new BladeToken(BladeTokenType.At, i - 1, 1);
                                continue;
                            }
                        }
                        break;

                    case '{':
                        // Delimiters starting with `{` count only outside PHP. When no echo is
                        // open, they also count only if the HTML scanner is not inside an unquoted
                        // attribute value.
                        if (at < 0 && (expected != BladeTokenType.EOL || InitializeHtmlState(ref state, x) != HtmlState.NoQuoteAttributeValue))
                        {
                            // Longer delimiters are tried first: `{{{` and `{{--` both begin with
                            // `{{`, so checking `{{` earlier would split them.
                            if (TryConsume(state.source, "{{{", ref i, BladeTokenType.EscapedTextOpen, out token, BladeTokenType.EOL))
                            {
                                expected = BladeTokenType.EscapedTextClose;
                                yield return token;
                                continue;
                            }
                            else if (TryConsume(state.source, "{!!", ref i, BladeTokenType.RawTextOpen, out token, BladeTokenType.EOL))
                            {
                                expected = BladeTokenType.RawTextClose;
                                yield return token;
                                continue;
                            }
                            else if (TryConsume(state.source, "{{--", ref i, BladeTokenType.CommentOpen, out token, BladeTokenType.EOL))
                            {
                                expected = BladeTokenType.CommentClose;
                                yield return token;

                                // The comment body is skipped in one jump to the first `--}}`. If
                                // there is none, expected stays CommentClose, and a later `}}`,
                                // `}}}` or `!!}` fails its TryConsume filter while it stays set.
                                int pos = state.source.IndexOf("--}}", i);
                                if (pos >= 0)
                                {
                                    i = pos;
                                    // Passing expected as both type and filter makes the token a
                                    // CommentClose.
                                    if (TryConsume(state.source, "--}}", ref i, expected, out token, expected))
                                    {
                                        expected = BladeTokenType.EOL;
                                        state.html_from = i;
                                        yield return token;
                                    }
                                }
                                continue;
                            }
                            else if (TryConsume(state.source, "{{", ref i, BladeTokenType.ContentTextOpen, out token, BladeTokenType.EOL))
                            {
                                expected = BladeTokenType.TextClose;
                                yield return token;
                                continue;
                            }
                        }
                        break;

                    case '}':
                        if (expected != BladeTokenType.EOL && at < 0)
                        {
                            // `}}}` is checked before `}}` for the same prefix reason, and each
                            // matches only when expected names its type.
                            if (TryConsume(state.source, "}}}", ref i, BladeTokenType.EscapedTextClose, out token, expected))
                            {
                                expected = BladeTokenType.EOL;
                                state.html_from = i;
                                yield return token;
                                continue;
                            }
                            else if (TryConsume(state.source, "}}", ref i, BladeTokenType.TextClose, out token, expected))
                            {
                                expected = BladeTokenType.EOL;
                                state.html_from = i;
                                yield return token;
                                continue;
                            }
                        }
                        break;
                    case '!':
                        // This branch has no PHP-block check; the expected filter alone decides,
                        // so `!!}` matches only while `{!!` is open.
                        if (TryConsume(state.source, "!!}", ref i, BladeTokenType.RawTextClose, out token, expected))
                        {
                            expected = BladeTokenType.EOL;
                            state.html_from = i;
                            yield return token;
                            continue;
                        }
                        break;

                    case ':':
                        // `::` is stepped over whole, so its second colon is never taken as the
                        // start of an attribute.
                        if (TryConsume(state.source, "::", ref i, BladeTokenType.HTML, out token, BladeTokenType.EOL))
                        {
                            i = x + 2;
                            continue;
                        }
                        else if (expected == BladeTokenType.EOL && at < 0 && x > 0 && char.IsWhiteSpace(state.source[x - 1]) &&
                            InitializeHtmlState(ref state, x) == HtmlState.InTag &&
                            IsComponentTagName(GetHtmlTagCurrentName(ref state)) &&
                            TryConsumeAttribute(state.source, ref i, out var attrspan, out var valspan))
                        {
                            // html_from jumps past the attribute value so the Blade expression is
                            // not fed to the HTML scanner.
                            state.html_from = (valspan.IsValid ? valspan.End : attrspan.End);
                            yield return new BladeToken(BladeTokenType.Attribute, attrspan, valspan);
                            continue;
                        }
                        break;

                    case '<':
                        // <?php
                        if (at < 0 && (
                            TryConsume(state.source, "<?php", ref i, BladeTokenType.PhpOpen, out token, BladeTokenType.EOL)
                            || TryConsume(state.source, "<?=", ref i, BladeTokenType.PhpOpen, out token, BladeTokenType.EOL)
                            || TryConsume(state.source, "<?", ref i, BladeTokenType.PhpOpen, out token, BladeTokenType.EOL)
                            ))
                        {
                            // HTML before the PHP tag is scanned first, so the HTML state up to
                            // the tag is current. `<?php` is tried before `<?=` and `<?` because
                            // they share a prefix.
                            InitializeHtmlState(ref state, x);
                            at = i;
                            yield return token;
                        }
                        break;
                    case '?':
                        // `?>` ends only a block opened by the tags above. html_from restarts
                        // after it so PHP code is not given to the HTML scanner.
                        if (at >= 0 && TryConsume(state.source, "?>", ref i, BladeTokenType.PhpClose, out token, BladeTokenType.EOL))
                        {
                            state.html_from = i;
                            at = -1;
                            yield return token;
                        }
                        break;
                }

                // Characters that begin no token are passed over one at a time.
                i++;
            }
        }
    }

    /// <summary>
    /// Represents Blade source tokens.
    /// </summary>
    public struct BladeToken
    {
        public BladeTokenType Token { get; }

        /// <summary>
        /// For Tag tokens this covers the `@` and the name; for Attribute tokens it covers the
        /// colon and the name.
        /// </summary>
        public Text.Span Span { get; }

        /// <summary>
        /// Holds the argument list for Tag tokens and the quoted value for Attribute tokens; it is
        /// Invalid otherwise.
        /// </summary>
        public Text.Span ArgsSpan { get; }

        public bool HasArgs => ArgsSpan.IsValid;

        public BladeToken(BladeTokenType type, int start, int length)
            : this(type, new Text.Span(start, length))
        {
        }

        public BladeToken(BladeTokenType type, Text.Span span)
            : this(type, span, Text.Span.Invalid)
        {
        }

        public BladeToken(BladeTokenType type, Text.Span span, Text.Span argsSpan)
        {
            Token = type;
            Span = span;
            ArgsSpan = argsSpan;
        }

        public override string ToString()
        {
            // Shows only the kind and main span; the argument span is left out.
            return string.Format("[{0}] ({1})", Token, Span);
        }
    }
}
