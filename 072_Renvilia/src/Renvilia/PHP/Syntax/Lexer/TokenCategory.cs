/*
 * Maps each lexer token to a coarse TokenCategory, used for colouring and for rules over the token
 * stream. The enum gives the categories and several alias names that share their values. The
 * overload that takes a Lexer first asks whether the lexer is inside a string: if so, every token
 * except string pieces, quotes and heredoc markers gets EncapsedBinaryEncoding. Otherwise, and
 * whenever no lexer is given, the context-free overload decides. It first checks fixed sets of
 * tokens, then treats tokens valued below 256 and the multi-character operators listed in
 * IsOperator as operators, and returns Keyword for everything else.
 */
namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// What a token is, for colouring and for the rules over the token stream.
    /// </summary>
    public enum TokenCategory
    {
        /// <summary>End of the text or a character that starts no token.</summary>
        Unknown = 0,
        Text = 1,
        Keyword = 2,
        /// <summary>A name.</summary>
        Identifier = 3,
        Variable = 4,
        Number = 5,
        /// <summary>A string, a part of one, or a quote.</summary>
        StringLiteral = 6,
        Operator = 7,
        /// <summary>Brackets, braces, parentheses, <c>;</c> and <c>,</c>.</summary>
        Delimiter = 8,
        /// <summary>The start and the end of a heredoc or nowdoc.</summary>
        Heredoc = 9,
        Comment = 10,
        LineComment = 11,
        BlockComment = 12,
        DocComment = 13,
        /// <summary>Inline HTML.</summary>
        Html = 14,
        /// <summary>The PHP opening and closing tags.</summary>
        ScriptTags = 15,
        WhiteSpace = 16,
        EnumConstant = 17,
        /// <summary>A token of an expression inside a string: <c>"{$a[0]}"</c>.</summary>
        EncapsedBinaryEncoding = 18,
        StringCode = 19,
        Phpdoc = 20,

        // other names callers use
        Whitespace = WhiteSpace,
        /// <summary>
        /// Each alias is just another name for its target's value, so a switch cannot list an alias
        /// and its target as separate cases. ToString on such a value may print any of the names
        /// that share it.
        /// </summary>
        TriviaToken = WhiteSpace,
        String = StringLiteral,
        VariableName = Variable,
        InlineHtml = Html,
        HtmlText = Html,
        OperatorDelimiter = Delimiter,
        CurlyBrace = Delimiter,
        Punctuation = Delimiter,
        PunctuationToken = Delimiter,
    }

    /// <summary>
    /// Both GetTokenCategory overloads are extension methods on Tokens, so a caller writes
    /// token.GetTokenCategory(lexer), or token.GetTokenCategory() when there is no lexer state.
    /// </summary>
    public static class TokenCategoryExtensions
    {
        /// <summary>
        /// Gets the category of <paramref name="token"/> just read by <paramref name="lexer"/>; the lexer's state tells
        /// the tokens of an expression inside a string.
        /// </summary>
        public static TokenCategory GetTokenCategory(this Tokens token, Lexer lexer)
        {
            // With a null lexer this test is skipped and the result is the same as calling the
            // context-free overload.
            if (lexer != null && lexer.IsInString)
            {
                switch (token)
                {
                    // These five tokens are the string's own text, quotes and heredoc markers, so
                    // they keep their usual StringLiteral or Heredoc category even inside a
                    // string.
                    case Tokens.T_ENCAPSED_AND_WHITESPACE:
                    case Tokens.T_DOUBLE_QUOTES:
                    case Tokens.T_BACKQUOTE:
                    case Tokens.T_START_HEREDOC:
                    case Tokens.T_END_HEREDOC:
                        break;
                    // Every other token inside a string belongs to an embedded expression. In
                    // "{$a[0]}", the tokens for {$, a, [, 0 and ] all come back as
                    // EncapsedBinaryEncoding rather than Delimiter, Variable or Number.
                    default:
                        return TokenCategory.EncapsedBinaryEncoding;
                }
            }

            return GetTokenCategory(token);
        }

        /// <summary>
        /// Gets the category of <paramref name="token"/>.
        /// </summary>
        public static TokenCategory GetTokenCategory(this Tokens token)
        {
            // The explicit cases are checked before the below-256 test, so a token listed here
            // keeps its category whatever its numeric value.
            switch (token)
            {
                case Tokens.T_WHITESPACE: return TokenCategory.WhiteSpace;
                case Tokens.T_COMMENT: return TokenCategory.Comment;
                case Tokens.T_DOC_COMMENT: return TokenCategory.DocComment;
                case Tokens.T_INLINE_HTML: return TokenCategory.Html;

                case Tokens.T_OPEN_TAG:
                case Tokens.T_OPEN_TAG_WITH_ECHO:
                case Tokens.T_CLOSE_TAG:
                    return TokenCategory.ScriptTags;

                case Tokens.T_STRING:
                case Tokens.T_STRING_VARNAME:
                case Tokens.T_NAME_QUALIFIED:
                case Tokens.T_NAME_FULLY_QUALIFIED:
                case Tokens.T_NAME_RELATIVE:
                    return TokenCategory.Identifier;

                case Tokens.T_VARIABLE:
                // A bare $, as in $$name, counts as a variable token along with T_VARIABLE.
                case Tokens.T_DOLLAR:
                    return TokenCategory.Variable;

                case Tokens.T_LNUMBER:
                case Tokens.T_DNUMBER:
                // T_NUM_STRING is grouped with the numbers, not with the strings.
                case Tokens.T_NUM_STRING:
                    return TokenCategory.Number;

                case Tokens.T_CONSTANT_ENCAPSED_STRING:
                case Tokens.T_ENCAPSED_AND_WHITESPACE:
                case Tokens.T_DOUBLE_QUOTES:
                case Tokens.T_BACKQUOTE:
                    return TokenCategory.StringLiteral;

                case Tokens.T_START_HEREDOC:
                case Tokens.T_END_HEREDOC:
                    return TokenCategory.Heredoc;

                case Tokens.T_LPAREN:
                case Tokens.T_RPAREN:
                case Tokens.T_LBRACKET:
                case Tokens.T_RBRACKET:
                case Tokens.T_LBRACE:
                case Tokens.T_RBRACE:
                case Tokens.T_SEMI:
                case Tokens.T_COMMA:
                // T_CURLY_OPEN and T_DOLLAR_OPEN_CURLY_BRACES count as delimiters here. Through
                // the lexer overload, inside a string, they become EncapsedBinaryEncoding instead,
                // because they are not among the tokens that case keeps.
                case Tokens.T_CURLY_OPEN:
                case Tokens.T_DOLLAR_OPEN_CURLY_BRACES:
                // The attribute opener #[ is a delimiter, like the ] that closes it.
                case Tokens.T_ATTRIBUTE:
                    return TokenCategory.Delimiter;

                // EOF and T_ERROR map to Unknown, which is also the enum's zero value.
                case Tokens.EOF:
                case Tokens.T_ERROR:
                    return TokenCategory.Unknown;
            }

            // This test is reached only by tokens matched by no case above. Tokens valued below
            // 256, and the named operators, become Operator; everything left falls through to
            // Keyword.
            if (token < (Tokens)256 || IsOperator(token))
            {
                return TokenCategory.Operator;
            }

            // keywords, casts and magic constants
            return TokenCategory.Keyword;
        }

        /// <summary>
        /// Lists the multi-character operator tokens: compound assignments, comparisons, shifts,
        /// both ampersand variants, object and static access, ::, \ and .... A token missing from
        /// this list and valued 256 or more is categorised as a Keyword.
        /// </summary>
        static bool IsOperator(Tokens token)
        {
            switch (token)
            {
                case Tokens.T_PLUS_EQUAL:
                case Tokens.T_MINUS_EQUAL:
                case Tokens.T_MUL_EQUAL:
                case Tokens.T_DIV_EQUAL:
                case Tokens.T_CONCAT_EQUAL:
                case Tokens.T_MOD_EQUAL:
                case Tokens.T_AND_EQUAL:
                case Tokens.T_OR_EQUAL:
                case Tokens.T_XOR_EQUAL:
                case Tokens.T_SL_EQUAL:
                case Tokens.T_SR_EQUAL:
                case Tokens.T_POW_EQUAL:
                case Tokens.T_COALESCEEQUAL:
                case Tokens.T_COALESCE:
                case Tokens.T_BOOLEAN_OR:
                case Tokens.T_BOOLEAN_AND:
                case Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG:
                case Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG:
                case Tokens.T_IS_EQUAL:
                case Tokens.T_IS_NOT_EQUAL:
                case Tokens.T_IS_IDENTICAL:
                case Tokens.T_IS_NOT_IDENTICAL:
                case Tokens.T_SPACESHIP:
                case Tokens.T_IS_SMALLER_OR_EQUAL:
                case Tokens.T_IS_GREATER_OR_EQUAL:
                case Tokens.T_SL:
                case Tokens.T_SR:
                case Tokens.T_INC:
                case Tokens.T_DEC:
                case Tokens.T_POW:
                case Tokens.T_OBJECT_OPERATOR:
                case Tokens.T_NULLSAFE_OBJECT_OPERATOR:
                case Tokens.T_DOUBLE_ARROW:
                case Tokens.T_DOUBLE_COLON:
                case Tokens.T_NS_SEPARATOR:
                case Tokens.T_ELLIPSIS:
                    return true;
                default:
                    return false;
            }
        }
    }
}
