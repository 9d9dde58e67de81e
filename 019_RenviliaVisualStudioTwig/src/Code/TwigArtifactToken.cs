/*
 * Immutable value for one lexed Twig token, holding its kind, span, text, semantic value and the
 * snapshot it was read from. Two predicates classify the kind as a separator for callers that
 * split or walk tokens.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Scanners;
using Renvilia.Twig.Parser;
using Microsoft.VisualStudio.Text;

namespace Renvilia.VisualStudio.Twig.Code
{
    public struct TwigArtifactToken
    {
        /// <summary>
        /// A single list instance shared by every caller that uses it, not a fresh empty list for
        /// each use.
        /// </summary>
        public readonly static List<TwigArtifactToken> EmptyTokens = new List<TwigArtifactToken>();
        public readonly TwigTokens Token;
        public readonly Span Position;
        public readonly SemanticValueType Value;
        public readonly string Text;
        /// <summary>
        /// Snapshot recorded alongside Position when the token was created.
        /// </summary>
        public readonly ITextSnapshot Version;

        public TwigArtifactToken(TwigTokens token, Span position, string text, SemanticValueType value, ITextSnapshot version)
        {
            this.Token = token;
            this.Position = position;
            this.Value = value;
            this.Text = text;
            this.Version = version;
        }

        /// <summary>
        /// Checks whether the token is an operator, a delimiter or a whitespace separator.
        /// </summary>
        public bool IsDelimiterOperatorWhitespace
        {
            get
            {
                // Operators, punctuation, and the variable and block open and close tokens in all
                // their trim forms count as delimiters. Any other kind falls through to the
                // whitespace check, so whitespace and EOF also return true here.
                switch (Token)
                {
                    case TwigTokens.U_LPAREN:
                    case TwigTokens.U_RPAREN:
                    case TwigTokens.U_MINUS_SIGNED:
                    case TwigTokens.U_MUL:
                    case TwigTokens.U_DIV:
                    case TwigTokens.U_PERCENT:
                    case TwigTokens.U_PLUS:
                    case TwigTokens.U_MUL_POWER:
                    case TwigTokens.U_DOUBLE_COLON:
                    case TwigTokens.U_DOT:
                    case TwigTokens.U_COMMA:
                    case TwigTokens.U_IS:
                    case TwigTokens.U_EQUAL:
                    case TwigTokens.U_MINUS:
                    case TwigTokens.U_QUESTION_MARK:
                    case TwigTokens.U_LT:
                    case TwigTokens.U_GT:
                    case TwigTokens.U_NOT:
                    case TwigTokens.U_LBRACKET:
                    case TwigTokens.U_RBRACKET:
                    case TwigTokens.U_LBRACE:
                    case TwigTokens.U_RBRACE:
                    case TwigTokens.U_PIPE:
                    case TwigTokens.U_VAR_OPEN:
                    case TwigTokens.U_VAR_CLOSE:
                    case TwigTokens.U_VAR_OPEN_TRIM:
                    case TwigTokens.U_VAR_CLOSE_TRIM:
                    case TwigTokens.U_VAR_CLOSE_LINE_TRIM:
                    case TwigTokens.U_BLOCK_OPEN:
                    case TwigTokens.U_BLOCK_CLOSE:
                    case TwigTokens.U_BLOCK_OPEN_TRIM:
                    case TwigTokens.U_BLOCK_CLOSE_TRIM:
                    case TwigTokens.U_BLOCK_CLOSE_LINE_TRIM:
                        // operator chars, default separators
                        return true;
                }

                return IsDelimiterWhitespace;
            }
        }

        /// <summary>
        /// Checks whether the token is a whitespace or another default separator.
        /// </summary>
        public bool IsDelimiterWhitespace
        {
            get
            {
                // Only the three whitespace kinds and EOF qualify. EOF is included so the end of
                // input counts as a separator too.
                switch (Token)
                {
                    case TwigTokens.C_WHITESPACE_NL:
                    case TwigTokens.C_WHITESPACE_SPACE:
                    case TwigTokens.C_WHITESPACE_TAB:
                    case TwigTokens.EOF:
                        // ignored semantic or default separators
                        return true;
                }

                return false;
            }
        }
    }
}
