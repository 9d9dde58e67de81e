/*
 * Checks a sequence of Smarty tokens, fed in order through NextToken, and records an error tag in
 * the supplied container for each token that may not follow the one before it. Three pieces of
 * state carry over between calls: the set of token types forbidden next, the previous token and
 * its text. After each token, the forbidden set is taken from _invalidTokens. A leading slash
 * switches to a separate set, and _exceptions lets specific previous/next pairs pass. Reset
 * returns to the start state.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using System.Collections.Generic;
using Renvilia.PHP.Smarty;

namespace Renvilia.VisualStudio.Smarty.Errors
{
    internal class SmartySyntaxVerifier
    {
        /// <summary>
        /// The start state forbids only punctuation and has no previous token, matching the field
        /// initializers.
        /// </summary>
        public void Reset()
        {
            this._actualInvalidTokens = _initialTokens;
            this._actualToken = SmartyTokens.UNKNOWN;
            this._actualTokenText = string.Empty;
        }

        public void NextToken(SmartyTokens token, string tokenText, SmartyErrorContainer errors, SnapshotSpan span)
        {
            // The set comparison is by reference, so it matches only the start state, not the
            // empty or other sets from _invalidTokens. A leading "/" therefore narrows the
            // forbidden set to punctuation, operators and numbers.
            if (token == SmartyTokens.OPERATOR && this._actualInvalidTokens == _initialTokens && tokenText == "/")
            {
                this._actualInvalidTokens = _initialSlashTokens;
                // The slash is not stored as the previous token, so _actualToken still holds the
                // value from before it.
                return;
            }

            if (this._actualInvalidTokens.Contains(token))
            {
                // An error is suppressed only when an exception is registered for this token and
                // all four values match. For example, "." punctuation followed by function
                // "foreach" passes, while "." followed by any other function is reported.
                if (!_exceptions.ContainsKey(token) ||
                    !_exceptions[token].IsSpecialCase(this._actualToken, this._actualTokenText, token, tokenText))
                {
                    // A VAR_VARIABLE error is widened one character to the left. For example, a
                    // span starting at 10 with length 3 becomes one starting at 9 with length 4.
                    SnapshotSpan errorSpan = token == SmartyTokens.VAR_VARIABLE
                        ? new SnapshotSpan(span.Snapshot, span.Start.Position - 1, span.Length + 1)
                        : span;
                    // The message is the fixed prefix followed by the lexer's name for the token.
                    errors.AddError(Error(errorSpan, _errorMessage + SmartySimpleLexer.TokenToString(token)));
                }
            }

            // Even a token just reported as an error becomes the previous token, so checking
            // continues from it. Every token type passed in needs an entry in _invalidTokens, or
            // this indexer throws.
            this._actualInvalidTokens = _invalidTokens[token];
            this._actualToken = token;
            this._actualTokenText = tokenText;
        }

        /// <summary>
        /// The error type is always "syntax error", and the message becomes the tag's tooltip
        /// content.
        /// </summary>
        private TagSpan<ErrorTag> Error(SnapshotSpan span, string msg) =>
            new TagSpan<ErrorTag>(span, new ErrorTag("syntax error", msg));

        private const string _errorMessage = "Unexpected token - ";

        /// <summary>
        /// Starts as the same instance as _initialTokens, so the slash check at the start works
        /// without first calling Reset.
        /// </summary>
        private HashSet<SmartyTokens> _actualInvalidTokens = _initialTokens;
        private SmartyTokens _actualToken = SmartyTokens.UNKNOWN;
        private string _actualTokenText = string.Empty;
        private static readonly HashSet<SmartyTokens> _initialTokens = new HashSet<SmartyTokens>()
        {
            SmartyTokens.PUNCTUATION,
        };
        private static readonly HashSet<SmartyTokens> _initialSlashTokens = new HashSet<SmartyTokens>()
        {
            SmartyTokens.PUNCTUATION, SmartyTokens.OPERATOR, SmartyTokens.NUMBER
        };
        /// <summary>
        /// Maps each previous token type to the types that may not follow it; most entries forbid
        /// FUNCTION and DOLLAR. After COMMENTS nothing is rejected. After DOLLAR, the only types in
        /// this table that may follow are DOLLAR, UNKNOWN, COMMENTS and VAR_VARIABLE.
        /// </summary>
        private static readonly Dictionary<SmartyTokens, HashSet<SmartyTokens>> _invalidTokens = new Dictionary<SmartyTokens, HashSet<SmartyTokens>>
        {
            { SmartyTokens.COMMENTS, new HashSet<SmartyTokens>() },
            { SmartyTokens.VAR_VARIABLE, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.PUNCTUATION, SmartyTokens.IDENTIFIER, SmartyTokens.NUMBER,
                   SmartyTokens.OBJECT_OP, SmartyTokens.KEYWORD, SmartyTokens.OPERATOR, SmartyTokens.NAMESPACE_SEPARATOR,
                   SmartyTokens.STRING, SmartyTokens.VARIABLE, SmartyTokens.VAR_VARIABLE
                }
            },
            { SmartyTokens.PUNCTUATION, new HashSet<SmartyTokens>
                {
                    SmartyTokens.FUNCTION, SmartyTokens.DOLLAR, SmartyTokens.UNKNOWN, SmartyTokens.VAR_VARIABLE
                }
            },
            { SmartyTokens.STRING, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.DOLLAR
                }
            },
            { SmartyTokens.OPERATOR, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.DOLLAR
                }
            },
            { SmartyTokens.NUMBER, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.DOLLAR, SmartyTokens.UNKNOWN
                }
            },
            { SmartyTokens.FUNCTION, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.DOLLAR
                }
            },
            { SmartyTokens.OBJECT_OP, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.DOLLAR
                }
            },
            { SmartyTokens.VARIABLE, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.DOLLAR
                }
            },
            { SmartyTokens.NAMESPACE_SEPARATOR, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.DOLLAR
                }
            },
            { SmartyTokens.KEYWORD, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.DOLLAR
                }
            },
            { SmartyTokens.DOLLAR, new HashSet<SmartyTokens>
                {
                    SmartyTokens.FUNCTION, SmartyTokens.PUNCTUATION, SmartyTokens.IDENTIFIER, SmartyTokens.NUMBER,
                    SmartyTokens.OBJECT_OP, SmartyTokens.KEYWORD, SmartyTokens.OPERATOR, SmartyTokens.NAMESPACE_SEPARATOR,
                    SmartyTokens.STRING, SmartyTokens.VARIABLE
                }
            },
            { SmartyTokens.IDENTIFIER, new HashSet<SmartyTokens>
                {
                   SmartyTokens.FUNCTION, SmartyTokens.DOLLAR
                }
            },
            { SmartyTokens.UNKNOWN, new HashSet<SmartyTokens>
                {
                    SmartyTokens.FUNCTION, SmartyTokens.DOLLAR, SmartyTokens.PUNCTUATION, SmartyTokens.IDENTIFIER, SmartyTokens.NUMBER,
                    SmartyTokens.OBJECT_OP, SmartyTokens.KEYWORD, SmartyTokens.OPERATOR, SmartyTokens.NAMESPACE_SEPARATOR,
                    SmartyTokens.STRING, SmartyTokens.VARIABLE
                }
            },
        };
        /// <summary>
        /// Exepctions when a token isn't invalid depending of the previous token
        /// and current token.
        /// </summary>
        private static readonly Dictionary<SmartyTokens, SpecialCase> _exceptions = new Dictionary<SmartyTokens, SpecialCase>
        {
            {
                SmartyTokens.FUNCTION,
                new SpecialCase() { ActualToken = SmartyTokens.PUNCTUATION, ActualTokenText = ".",
                                    NextToken = SmartyTokens.FUNCTION, NextTokenText = "foreach" }
            }
        };

        /// <summary>
        /// Describes one allowed previous/next pairing. All four fields must equal the arguments,
        /// and text is compared ordinally and case-sensitively.
        /// </summary>
        private struct SpecialCase
        {
            public SmartyTokens ActualToken;
            public string ActualTokenText;
            public SmartyTokens NextToken;
            public string NextTokenText;

            public bool IsSpecialCase(SmartyTokens actualToken, string actualTokenText, SmartyTokens nextToken, string nextTokenText) =>
                this.ActualToken == actualToken && this.ActualTokenText == actualTokenText
                && this.NextToken == nextToken && this.NextTokenText == nextTokenText;
        }
    }
}
