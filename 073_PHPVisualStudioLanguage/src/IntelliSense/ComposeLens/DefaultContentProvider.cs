/*
 * Offers whole-snippet completions. Each PHP template in Snippets is lexed into a sequence of
 * token patterns. When the provider is built, the positions after which the rest of a template
 * could be inserted are indexed by token kind in _anchors. On a request, the token before the
 * caret selects the candidate anchors, and the template is matched backwards from that token to
 * its first token, binding the single uppercase letters in the template to text found in the
 * buffer. If the tokens right after the anchor are not already present, the remaining template
 * tokens are rendered with those bindings or their declared defaults, minus any tail already
 * present after the caret, and returned as one item.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Text;
using Microsoft.VisualStudio.Language.Intellisense;
using PHP.VisualStudio.Language.Editor.ComposeLens;
using PHP.VisualStudio.Language.Nodes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace PHP.VisualStudio.Language.IntelliSense.ComposeLens
{
    [Export(typeof(IComposeContentProvider))]
    internal class DefaultContentProvider : IComposeContentProvider
    {
        /// <summary>
        /// Each uppercase ASCII letter inside an identifier or variable is a placeholder bound from
        /// the typed code, and a comment placed right after a token annotates that token. The
        /// fieldname annotation ties the placeholder to a field of the enclosing type,
        /// default:value supplies text when nothing binds it, and required keeps anchors from
        /// starting before that token. A new array is built on every access, and it is read in the
        /// constructor.
        /// </summary>
        static string[] Snippets => new[]
        {
            "function getX/*fieldname*/() { return $this->X; }",
            "function setX/*fieldname*/($Y/*default:value*/) { $this->X = $Y; }",
            "array $X = []",
            "filter_var($email/*required*/, FILTER_VALIDATE_EMAIL)",
        };

        /// <summary>
        /// One element of a template: the expected lexer token kind, the literal text for variables
        /// and identifiers, and the flags and default parsed from a following comment. Because it
        /// is a struct, changes must be written back into the containing list, as Pattern.Create
        /// does.
        /// </summary>
        struct TokenPattern
        {
            [Flags]
            public enum TokenFlags
            {
                /// <summary>
                /// Makes EnumerateAnchors start anchors no earlier than this token, so it has to be
                /// typed before anything is offered.
                /// </summary>
                Required = 1,
                /// <summary>
                /// The captured placeholder text must name a field of the type around the caret,
                /// and it is replaced by that field's declared name.
                /// </summary>
                PropertyName = 1 << 1,
            }

            public Tokens Token;

            /// <summary>
            /// Set only for variables and identifiers; every other token kind matches by kind alone
            /// and composes to its canonical text.
            /// </summary>
            public string Pattern;

            public TokenFlags Flags;

            /// <summary>
            /// Used by Compose for the placeholder when no binding exists, and then stored as the
            /// binding.
            /// </summary>
            public string DefaultValue;

            public bool Required => (Flags & TokenFlags.Required) != 0;

            /// <summary>
            /// An ignored token matches without consuming input and composes to nothing.
            /// </summary>
            public bool IsIgnored => Token == Tokens.T_COMMENT;

            /// <summary>
            /// Template whitespace is optional: it consumes one buffer whitespace when present,
            /// succeeds without consuming when absent, and composes as a single space.
            /// </summary>
            public bool IsOptional => Token == Tokens.T_WHITESPACE;

            /// <summary>
            /// True only when Pattern holds exactly one uppercase ASCII letter, e.g. "getX" or
            /// "$Y". "FILTER_VALIDATE_EMAIL" has several letters and is treated as literal text,
            /// and "$this" has none.
            /// </summary>
            public bool IsVariable
            {
                get
                {
                    if (Pattern != null)
                    {
                        var i = Pattern.AsSpan().IndexOfAny("ABCDEFGHIJKLMNOPQRSTUVWXYZ".AsSpan());
                        if (i >= 0)
                        {
                            i = Pattern.AsSpan(i + 1).IndexOfAny("ABCDEFGHIJKLMNOPQRSTUVWXYZ".AsSpan());
                            return i < 0; // only single variable per token
                        }
                    }

                    return false;
                }
            }

            public override string ToString()
            {
                if (this.Pattern != null)
                {
                    return this.Pattern;
                }
                else if (Token == Tokens.T_WHITESPACE)
                {
                    return " ";
                }
                else
                {
                    return SyntaxFacts.GetTokenText(Token);
                }
            }

            /// <summary>
            /// Compares case-insensitively and ignores leading and trailing underscores, so a field
            /// named _name matches the captured text "Name".
            /// </summary>
            static bool MatchFieldName(VariableName name, ReadOnlySpan<char> token)
            {
                return token.Trim("_".AsSpan()).Equals(name.Value.AsSpan().Trim("_".AsSpan()), StringComparison.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// Literal characters are compared position by position, ignoring case. At the
            /// placeholder letter, the rest of the template must be a suffix of the token, and the
            /// text in between is the captured value: template "getX" against token "getName"
            /// captures "Name" for X. The method returns at the placeholder, because the suffix
            /// test already covered the remaining characters.
            /// </summary>
            bool MatchPattern(IComposeContext context, ReadOnlySpan<char> tokenText, Dictionary<char, string> variables)
            {
                var pattern = this.Pattern.AsSpan();

                int i = 0;
                for (; i < pattern.Length && i < tokenText.Length; i++)
                {
                    var patternChar = pattern[i];

                    if (IsVariable && patternChar >= 'A' && patternChar <= 'Z')
                    {
                        // patternChar is a variable identifier

                        var suffix = pattern.Slice(i + 1);
                        // A suffix mismatch leaves i short of the pattern length, so the final
                        // length check fails.
                        if (!tokenText.EndsWith(suffix, StringComparison.InvariantCultureIgnoreCase))
                        {
                            break;
                        }

                        // name without the pattern prefix and suffix
                        var name = tokenText.Slice(i, tokenText.Length - i - suffix.Length);

                        // if the token is field, find corresponding field declaration (by matching the name in current class context):
                        if ((Flags & TokenFlags.PropertyName) != 0)
                        {
                            bool found = false;

                            // current element context:
                            var context_ele = context.GetCurrentSyntaxElement() as LangElement;
                            // The element at the caret is either the type declaration itself or
                            // something nested inside one.
                            var context_type = context_ele as TypeDecl ?? context_ele?.ContainingType;
                            if (context_type != null)
                            {
                                foreach (var f in context_type.Members.OfType<FieldDeclList>().SelectMany(list => list.Fields))
                                {
                                    if (MatchFieldName(f.Name, name))
                                    {
                                        found = true;
                                        // The declared spelling replaces the typed text: typing
                                        // getname in a class with a field Name binds X to "Name".
                                        name = f.Name.Value.AsSpan();
                                        break;
                                    }
                                }
                            }

                            // field token, ignore other values if field was not found:
                            if (!found)
                            {
                                // With no matching field the token is rejected, so field-based
                                // templates only match inside a type that declares such a field.
                                return false;
                            }
                        }

                        // A placeholder already bound by an earlier token must capture exactly the
                        // same text, case-sensitively. Otherwise this is the letter's first
                        // occurrence and it is bound here.
                        if (variables.TryGetValue(patternChar, out var value))
                        {
                            return name.Equals(value.AsSpan(), StringComparison.InvariantCulture);
                        }
                        else
                        {
                            variables[patternChar] = name.ToString();
                            return true;
                        }
                    }
                    else
                    {
                        var textChar = tokenText[i];

                        if (char.ToLowerInvariant(patternChar) != char.ToLowerInvariant(textChar))
                        {
                            break;
                        }
                    }
                }

                // Both texts must be fully consumed: token "get" against template "getX" stops at
                // length 3 and fails here.
                return i == pattern.Length && i == tokenText.Length;
            }

            /// <summary>
            /// Matches this template token at buffer position i and moves i by direction (+1
            /// forward, -1 backward) past the consumed token. Whitespace in the buffer is skipped
            /// while looking for a non-whitespace template token. On success, i points at the next
            /// buffer token to examine.
            /// </summary>
            public bool TryMatch(IComposeContext context, ref int i, int direction, Dictionary<char, string> variables)
            {
                var tb = context.TokensBuffer;

                for (; ; )
                {
                    var ti = tb[i];
                    if (ti.Token == this.Token)
                    {
                        // whitespaces are matched as well
                        if (this.Pattern != null)
                        {
                            if (!MatchPattern(context, tb.GetText(ti.Span).AsSpan(), variables))
                            {
                                return false;
                            }
                        }

                        i += direction;
                        return true;
                    }
                    else if (IsIgnored || IsOptional) // or whitespace if cannot be matched
                    {
                        // An optional or ignored template token absent from the buffer succeeds
                        // without moving i, so the same buffer token is tried against the next
                        // template token.
                        return true;
                    }
                    else if (ti.IsWhitespace) // and whitespaces?
                    {
                        // Extra whitespace in the buffer is passed over, and the same template
                        // token is tried again on the next buffer token.
                        i += direction;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            /// <summary>
            /// Appends this token's text to result. An unbound placeholder takes DefaultValue,
            /// which is also stored in variables so later tokens using the same letter compose
            /// identically. Without a default it throws.
            /// </summary>
            public void Compose(System.Text.StringBuilder result, Dictionary<char, string> variables)
            {
                if (IsIgnored)
                {
                    return;
                }

                if (this.Pattern != null)
                {
                    if (!IsVariable)
                    {
                        result.Append(this.Pattern);
                        return;
                    }

                    var pattern = this.Pattern.AsSpan();
                    while (pattern.Length != 0)
                    {
                        var ch = pattern[0];
                        if (ch >= 'A' && ch <= 'Z')
                        {
                            if (variables.TryGetValue(ch, out var value))
                            {
                                result.Append(value);
                            }
                            else if (DefaultValue != null)
                            {
                                variables[ch] = DefaultValue;
                                result.Append(DefaultValue);
                            }
                            else
                            {
                                throw new InvalidOperationException($"Variable '{ch}' is not resolved.");
                            }
                        }
                        else
                        {
                            result.Append(ch);
                        }

                        pattern = pattern.Slice(1);
                    }
                }
                else
                {
                    // Token
                    if (Token == Tokens.T_WHITESPACE)
                    {
                        result.Append(' ');
                    }
                    else
                    {
                        result.Append(SyntaxFacts.GetTokenText(Token));

                    }
                }
            }
        }

        /// <summary>
        /// An immutable sequence of template tokens parsed from one snippet. It can match itself
        /// against the buffer in either direction from an anchor and render the part that was not
        /// matched.
        /// </summary>
        class Pattern
        {
            readonly TokenPattern[] _tokens;

            Pattern(TokenPattern[] tokens)
            {
                _tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
            }

            public TokenPattern this[int index] => _tokens[index];

            /// <summary>
            /// Loads sequence of <see cref="TokenPattern"/> from given code.
            /// </summary>
            public static Pattern Create(string code)
            {
                ValueList<TokenPattern> tokens = default;
                using var lexer = new Lexer(code.AsMemory());

                // Comment tokens are not stored as template tokens; they annotate the token lexed
                // just before them.
                while (true)
                {
                    var token = lexer.GetNextToken();
                    if (token == Tokens.EOF)
                    {
                        break;
                    }
                    else if (token == Tokens.T_VARIABLE || token == Tokens.T_STRING)
                    {
                        // variables and field identifiers
                        tokens.Add(new TokenPattern { Token = token, Pattern = lexer.TokenText });
                    }
                    else if (token == Tokens.T_COMMENT)
                    {
                        // /* default:value, required, variableName */
                        foreach (var decl in code.AsSpan(lexer.TokenSpan).Trim(" \t/*".AsSpan()).Split(","))
                        {
                            // The comment is stripped of spaces, tabs, slashes and asterisks, then
                            // each comma-separated entry is split at its first colon.
                            // "default:value" gives the name "default" and the value "value", and
                            // an entry without a colon gets an empty value.
                            var colon = decl.IndexOf(':');
                            var name = colon >= 0 ? decl.Slice(0, colon) : decl;
                            var value = colon >= 0 ? decl.Slice(colon + 1) : ReadOnlySpan<char>.Empty;

                            // The annotation applies to the most recent token. Since TokenPattern
                            // is a struct, this copy is modified and then stored back.
                            var t = tokens[tokens.Count - 1];

                            if (name.Equals("default", StringComparison.Ordinal))
                            {
                                t.DefaultValue = value.ToString();
                            }
                            else if (name.Equals("required", StringComparison.Ordinal))
                            {
                                t.Flags |= TokenPattern.TokenFlags.Required;
                            }
                            else if (name.Equals("fieldname", StringComparison.Ordinal))
                            {
                                t.Flags |= TokenPattern.TokenFlags.PropertyName;
                            }

                            tokens[tokens.Count - 1] = t;
                        }
                    }
                    else
                    {
                        tokens.Add(new TokenPattern { Token = token });
                    }
                }

                return new Pattern(tokens.ToArray());
            }

            /// <summary>
            /// Yields the template positions after which the rest can be composed, from the
            /// second-to-last token backwards. The last token is never an anchor, because nothing
            /// would remain to insert. The lower bound is the last token that is required or that
            /// first introduces a placeholder without a default, since composing needs that
            /// placeholder bound from typed code. E.g. tokens [a, bX, c, d], where bX first binds X
            /// without a default, give from = 1 and anchors at 2 and 1.
            /// </summary>
            public IEnumerable<PatternAnchor> EnumerateAnchors()
            {
                var variables = new HashSet<char>();
                // Because the bound starts at 1, the first token becomes an anchor only if it is
                // itself required or introduces such a placeholder.
                var from = 1; // token index start

                for (int i = 0; i < _tokens.Length - 1; i++)
                {
                    // ignore
                    if (_tokens[i].IsOptional || _tokens[i].IsIgnored) continue;

                    // reset anchors,required token in the middle of the place, it will be found again
                    if (_tokens[i].Required) from = i;

                    // ignore variables with default values, multivariable tokens:
                    var j = _tokens[i].IsVariable ? _tokens[i].Pattern.IndexOfAny("ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray()) : -1;
                    if (j >= 0)
                    {
                        var v = _tokens[i].Pattern[j];
                        if (_tokens[i].DefaultValue == null && !variables.Contains(v))
                            from = i; // required token if not conditional

                        variables.Add(v);
                    }
                }

                for (int i = _tokens.Length - 2; i >= from; i--)
                {
                    // ignore
                    if (_tokens[i].IsOptional || _tokens[i].IsIgnored) continue;

                    yield return new PatternAnchor(this, i);
                }
            }

            /// <summary>
            /// Tries to match tokens before at least one already matched token.
            /// </summary>
            public bool MatchLeft(IComposeContext context, int index, int tokenIndex, Dictionary<char, string> variables)
            {
                if (tokenIndex >= _tokens.Length) return false;

                // The template is walked from the anchor back to its first token while the buffer
                // index moves left, so every earlier template token must already be typed, in
                // order.
                for (; tokenIndex >= 0; tokenIndex--)
                {
                    if (!_tokens[tokenIndex].TryMatch(context, ref index, -1, variables)) return false;
                }

                return true;
            }

            /// <summary>
            /// Tries to match tokens after at least one already matched token.
            /// </summary>
            public bool MatchRight(IComposeContext context, int index, int tFrom, int tTo, Dictionary<char, string> variables)
            {
                // The range is clamped to the template length and an empty range fails. TryMatch
                // uses this to check whether the two template tokens after the anchor already
                // follow the caret.
                tTo = System.Math.Min(tTo, _tokens.Length);

                if (tFrom >= tTo || tFrom >= _tokens.Length) return false;

                for (int i = tFrom; i < tTo; i++)
                {
                    if (!_tokens[i].TryMatch(context, ref index, +1, variables)) return false;
                }

                return true;
            }

            /// <summary>
            /// Unlike MatchRight, tTo is not clamped, and an empty range succeeds as long as tFrom
            /// lies inside the template.
            /// </summary>
            bool IsMatch(IComposeContext context, int index, int tFrom, int tTo, Dictionary<char, string> variables)
            {
                if (tFrom >= _tokens.Length || tFrom > tTo) return false;

                for (int i = tFrom; i < tTo; i++)
                {
                    if (!_tokens[i].TryMatch(context, ref index, +1, variables)) return false;
                }

                return true;
            }

            /// <summary>
            /// Counts net openers minus closers of braces (the ${ token counted as a brace),
            /// brackets and parentheses over the tokens in [tokenIndex, to). The result is true
            /// when each kind balances to zero; order is not checked.
            /// </summary>
            bool ValidParenthesisLevel(int tokenIndex, int to)
            {
                int curly = 0, square = 0, paren = 0;

                for (int i = tokenIndex; i < to; i++)
                {
                    switch (_tokens[i].Token)
                    {
                        case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                        case Tokens.T_LBRACE:
                            curly++;
                            break;
                        case Tokens.T_LBRACKET:
                            square++;
                            break;
                        case Tokens.T_LPAREN:
                            paren++;
                            break;
                        case Tokens.T_RBRACE:
                            curly--;
                            break;
                        case Tokens.T_RBRACKET:
                            square--;
                            break;
                        case Tokens.T_RPAREN:
                            paren--;
                            break;
                        default:
                            continue;
                    }
                }

                return curly == 0 && square == 0 && paren == 0;
            }

            /// <summary>
            /// Performs composition given at least one token matches and other non-matched patterns.
            /// </summary>
            public string Compose(IComposeContext context, int index, int tokenIndex, Dictionary<char, string> variables)
            {
                // [ index ] - tokens around/between index

                int indexto = index + 1; // omit
                // Searches for the first split point i where the template tail from i already
                // follows the caret and the tokens in [tokenIndex, i) are bracket-balanced. Only
                // the tokens before that point are inserted, so a closing part already typed is
                // not repeated. If no such point exists, i ends at the template length and the
                // whole remainder is composed.
                int i = tokenIndex;

                for (; i < _tokens.Length; i++)
                {
                    if (IsMatch(context, indexto, i, _tokens.Length, variables) && ValidParenthesisLevel(tokenIndex, i))
                        break;
                }

                // An unbalanced remainder yields null, and TryMatch then moves on to the next
                // anchor.
                if (ValidParenthesisLevel(tokenIndex, i))
                {
                    // return composed match
                    var result = Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.Allocate();

                    for (int j = tokenIndex; j < i; j++)
                    {
                        _tokens[j].Compose(result, variables);
                    }

                    return Renvilia.PHP.DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(result);
                }

                return null;
            }
        }

        /// <summary>
        /// A template paired with the index of one of its tokens after which composition may start.
        /// Token is the key under which it is stored in _anchors.
        /// </summary>
        class PatternAnchor
        {
            public PatternAnchor(Pattern pattern, int i)
            {
                Pattern = pattern;
                Index = i;
            }

            public Pattern Pattern { get; }

            public int Index { get; }

            public Tokens Token => Pattern[Index].Token;
        }

        /// <summary>
        /// Anchor lists keyed by the token kind at the anchor. They are filled in the constructor
        /// and only read afterwards.
        /// </summary>
        readonly ConcurrentDictionary<Tokens, List<PatternAnchor>> _anchors = new ConcurrentDictionary<Tokens, List<PatternAnchor>>();

        public DefaultContentProvider()
        {
            foreach (var p in Snippets)
            {
                AddAnchors(Pattern.Create(p));
            }
        }

        void AddAnchors(Pattern p)
        {
            foreach (var anchor in p.EnumerateAnchors())
            {
                if (_anchors.TryGetValue(anchor.Token, out var list))
                {
                    list.Add(anchor);
                }
                else
                {
                    _anchors[anchor.Token] = new List<PatternAnchor> { anchor };
                }
            }
        }

        /// <summary>
        /// Tries every anchor registered for the token kind just before the caret, in registration
        /// order, and returns the first non-null composition.
        /// </summary>
        bool TryMatch(IComposeContext context, out string compose)
        {
            var variables = new Dictionary<char, string>();

            // token just before text caret
            var i = context.NextTokenIndex - 1;

            // ignore trailing whitespaces
            if (context.TokensBuffer[i].IsWhitespace)
            {
                // Only one whitespace token is skipped, so matching starts at the last token the
                // user typed.
                i--;
            }

            if (_anchors.TryGetValue(context.TokensBuffer[i].Token, out var list))
            {
                for (int p = 0; p < list.Count; p++)
                {
                    // Bindings from a failed candidate must not carry over into the next one.
                    variables.Clear();

                    var anchor = list[p];
                    // The anchor and every template token before it must match leftwards from i.
                    // Nothing is offered when the next two template tokens already follow, or when
                    // a "(" comes right after. Composition starts at the token after the anchor.
                    if (anchor.Pattern.MatchLeft(context, i, anchor.Index, variables) && // match tokens before:
                        !anchor.Pattern.MatchRight(context, i + 1, anchor.Index + 1, anchor.Index + 3, variables) // and not tokens after:
                        && context.TokensBuffer[i + 1].Token != Tokens.T_LPAREN)
                    {
                        compose = anchor.Pattern.Compose(context, i, anchor.Index + 1, variables); // try compose code
                        if (compose != null)
                        {
                            return true;
                        }
                    }
                }
            }

            compose = null;
            return false;
        }

        /// <summary>
        /// Adds at most one item, only when standard composition is enabled and the composed text
        /// is non-empty. The work is synchronous, so the returned task is already completed.
        /// </summary>
        public Task<bool> TryComposeAsync(IComposeContext context, List<ComposeItem> result, System.Threading.CancellationToken cancellation)
        {
            if (context.Flags.EnableStandard() && TryMatch(context, out var compose) && !string.IsNullOrEmpty(compose))
            {
                result.Add(new ComposeItem(compose, 80, null));
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }
    }
}
