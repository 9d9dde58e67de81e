/*
 * Gives the lexer's TwigTokens values the names that the editor's classifier, artifact processor
 * and token cache compare against. Every name is a const, so comparisons and switch cases cost
 * nothing at run time. Several names share one lexer value, which means code testing either name
 * matches the same token. The second group has numbers of their own, counting up from 1000, for
 * kinds the editor separates but the lexer never emits.
 */
using Renvilia.Twig.Parser;

namespace Renvilia.VisualStudio.Twig.Common
{
    /// <summary>
    /// The Twig tokens under the names the editor's classifier, artifact processor and token cache
    /// use, as the Twig lexer (045) produces them.
    /// </summary>
    internal static class TwigEditorTokens
    {
        /// <summary>
        /// COMMENT_BLOCK_END and T_COMMENT_END are the same value, as are CONTROL_BLOCK_END and
        /// T_BLOCK_END; one switch can hold a case for only one name of each pair, since C# rejects
        /// duplicate case values.
        /// </summary>
        public const TwigTokens COMMENT_BLOCK_END = TwigTokens.COMMENT_END_TYPE;
        public const TwigTokens CONTROL_BLOCK_END = TwigTokens.BLOCK_END_TYPE;
        public const TwigTokens T_AND = TwigTokens.AND_TYPE;
        public const TwigTokens T_AS = TwigTokens.AS_TYPE;
        /// <summary>
        /// T_ASSIGN takes EQ_TYPE while T_REL_EQUAL takes EQUAL_TYPE, so assignment and comparison
        /// remain separate tokens.
        /// </summary>
        public const TwigTokens T_ASSIGN = TwigTokens.EQ_TYPE;
        /// <summary>
        /// T_ASTERISK and T_STAR both stand for MUL_TYPE; the same duplicate-case rule applies to
        /// them.
        /// </summary>
        public const TwigTokens T_ASTERISK = TwigTokens.MUL_TYPE;
        public const TwigTokens T_AUTOESCAPE = TwigTokens.AUTOESCAPE_TYPE;
        public const TwigTokens T_BLOCK_END = TwigTokens.BLOCK_END_TYPE;
        public const TwigTokens T_BLOCK_START = TwigTokens.BLOCK_START_TYPE;
        public const TwigTokens T_CLOSE_BRACKET = TwigTokens.T_RBRACKET;
        public const TwigTokens T_CLOSE_CURLY = TwigTokens.T_RBRACE;
        public const TwigTokens T_CLOSE_PARENTHESIS = TwigTokens.T_RPAREN;
        public const TwigTokens T_COMMENT_END = TwigTokens.COMMENT_END_TYPE;
        public const TwigTokens T_COMMENT_START = TwigTokens.COMMENT_START_TYPE;
        /// <summary>
        /// T_CONTENT is the lexer's TEXT_TYPE token.
        /// </summary>
        public const TwigTokens T_CONTENT = TwigTokens.TEXT_TYPE;
        /// <summary>
        /// T_DIVIDE and T_SLASH share SLASH_TYPE, whereas T_INT_DIVIDE maps to a different value,
        /// DIV_ROUND_TYPE.
        /// </summary>
        public const TwigTokens T_DIVIDE = TwigTokens.SLASH_TYPE;
        public const TwigTokens T_ELSE = TwigTokens.ELSE_TYPE;
        public const TwigTokens T_EMBED = TwigTokens.EMBED_TYPE;
        /// <summary>
        /// T_ENCAPSULATED_AND_WHITESPACE takes the lexer's STRING_TYPE token, apart from
        /// T_START_STRING and T_END_STRING.
        /// </summary>
        public const TwigTokens T_ENCAPSULATED_AND_WHITESPACE = TwigTokens.STRING_TYPE;
        public const TwigTokens T_ENDAUTOESCAPE = TwigTokens.ENDAUTOESCAPE_TYPE;
        public const TwigTokens T_ENDFILTER = TwigTokens.ENDFILTER_TYPE;
        public const TwigTokens T_ENDFOR = TwigTokens.ENDFOR_TYPE;
        public const TwigTokens T_ENDIF = TwigTokens.ENDIF_TYPE;
        public const TwigTokens T_ENDSPACELESS = TwigTokens.ENDSPACELESS_TYPE;
        public const TwigTokens T_ENDWITH = TwigTokens.ENDWITH_TYPE;
        public const TwigTokens T_END_STRING = TwigTokens.STRING_END_TYPE;
        /// <summary>
        /// T_ES_COMPLETE_EXPANSION takes INTERPOLATION_START_TYPE.
        /// </summary>
        public const TwigTokens T_ES_COMPLETE_EXPANSION = TwigTokens.INTERPOLATION_START_TYPE;
        public const TwigTokens T_FILTER = TwigTokens.FILTER_TYPE;
        public const TwigTokens T_FOR = TwigTokens.FOR_TYPE;
        /// <summary>
        /// T_GREATER and T_GT are both GT_TYPE; T_LESS and T_LT are likewise both LT_TYPE.
        /// </summary>
        public const TwigTokens T_GREATER = TwigTokens.GT_TYPE;
        public const TwigTokens T_GT = TwigTokens.GT_TYPE;
        public const TwigTokens T_IF = TwigTokens.IF_TYPE;
        public const TwigTokens T_IMPORT = TwigTokens.IMPORT_TYPE;
        public const TwigTokens T_IN = TwigTokens.IN_TYPE;
        public const TwigTokens T_INCLUDE = TwigTokens.INCLUDE_TYPE;
        public const TwigTokens T_INT_DIVIDE = TwigTokens.DIV_ROUND_TYPE;
        public const TwigTokens T_LESS = TwigTokens.LT_TYPE;
        public const TwigTokens T_LT = TwigTokens.LT_TYPE;
        public const TwigTokens T_MINUS = TwigTokens.MINUS_TYPE;
        /// <summary>
        /// T_MODULUS and T_PERCENT share PERCENT_TYPE.
        /// </summary>
        public const TwigTokens T_MODULUS = TwigTokens.PERCENT_TYPE;
        public const TwigTokens T_NAME = TwigTokens.NAME_TYPE;
        public const TwigTokens T_NOT = TwigTokens.NOT_TYPE;
        public const TwigTokens T_NULL_COALESCING = TwigTokens.COALESCE_TYPE;
        public const TwigTokens T_NUMBER = TwigTokens.NUMBER_TYPE;
        public const TwigTokens T_OPEN_BRACKET = TwigTokens.T_LBRACKET;
        public const TwigTokens T_OPEN_CURLY = TwigTokens.T_LBRACE;
        public const TwigTokens T_OPEN_PARENTHESIS = TwigTokens.T_LPAREN;
        public const TwigTokens T_OR = TwigTokens.OR_TYPE;
        public const TwigTokens T_PERCENT = TwigTokens.PERCENT_TYPE;
        public const TwigTokens T_PLUS = TwigTokens.PLUS_TYPE;
        public const TwigTokens T_POWER = TwigTokens.POWER_TYPE;
        public const TwigTokens T_QUESTION_MARK = TwigTokens.T_QUESTION;
        public const TwigTokens T_RAW_DATA = TwigTokens.RAW_TYPE;
        public const TwigTokens T_REL_EQUAL = TwigTokens.EQUAL_TYPE;
        public const TwigTokens T_REL_GREATER_OR_EQUAL = TwigTokens.GEQ_TYPE;
        public const TwigTokens T_REL_NOT_EQUAL = TwigTokens.NEQ_TYPE;
        public const TwigTokens T_REL_SMALLER_OR_EQUAL = TwigTokens.LEQ_TYPE;
        public const TwigTokens T_SLASH = TwigTokens.SLASH_TYPE;
        public const TwigTokens T_SPACELESS = TwigTokens.SPACELESS_TYPE;
        public const TwigTokens T_STAR = TwigTokens.MUL_TYPE;
        public const TwigTokens T_START_STRING = TwigTokens.STRING_START_TYPE;
        /// <summary>
        /// T_VARIABLE_END and VARIABLE_BLOCK_END are both VAR_END_TYPE.
        /// </summary>
        public const TwigTokens T_VARIABLE_END = TwigTokens.VAR_END_TYPE;
        public const TwigTokens T_VARIABLE_START = TwigTokens.VAR_START_TYPE;
        public const TwigTokens T_WHITESPACE = TwigTokens.WHITESPACE_TYPE;
        public const TwigTokens T_WITH = TwigTokens.WITH_TYPE;
        /// <summary>
        /// T_XOR takes B_XOR_TYPE.
        /// </summary>
        public const TwigTokens T_XOR = TwigTokens.B_XOR_TYPE;
        public const TwigTokens VARIABLE_BLOCK_END = TwigTokens.VAR_END_TYPE;

        // Kinds the editor tells apart that the lexer does not produce (it gives the plain
        // delimiter, operator or whitespace token for that text); cases for them stay unused.
        public const TwigTokens COMMENT_BLOCK_BEGIN_WITH_TRIM = (TwigTokens)1000;
        /// <summary>
        /// Each value is one above the one before, so all names in this group stay distinct from
        /// one another; reusing a number would make two names equal and let either one match the
        /// other's token.
        /// </summary>
        public const TwigTokens COMMENT_BLOCK_END_WITH_TRIM = (TwigTokens)1001;
        public const TwigTokens CONTROL_BLOCK_BEGIN_WITH_TRIM = (TwigTokens)1002;
        public const TwigTokens CONTROL_BLOCK_END_WITH_TRIM = (TwigTokens)1003;
        public const TwigTokens ControlReturn = (TwigTokens)1004;
        public const TwigTokens FormFeed = (TwigTokens)1005;
        public const TwigTokens NewLine = (TwigTokens)1006;
        public const TwigTokens Space = (TwigTokens)1007;
        public const TwigTokens T_BIT_NOT = (TwigTokens)1008;
        public const TwigTokens T_CONCAT_ASSIGN = (TwigTokens)1009;
        public const TwigTokens T_ECHO = (TwigTokens)1010;
        public const TwigTokens T_EOL = (TwigTokens)1011;
        public const TwigTokens T_HTML = (TwigTokens)1012;
        public const TwigTokens T_LOG_AND = (TwigTokens)1013;
        public const TwigTokens T_LOG_OR = (TwigTokens)1014;
        public const TwigTokens T_MINUS_ASSIGN = (TwigTokens)1015;
        public const TwigTokens T_MODULUS_ASSIGN = (TwigTokens)1016;
        public const TwigTokens T_MUL_ASSIGN = (TwigTokens)1017;
        public const TwigTokens T_OUT = (TwigTokens)1018;
        public const TwigTokens T_PLUS_ASSIGN = (TwigTokens)1019;
        public const TwigTokens T_REL_NOT_EQUAL2 = (TwigTokens)1020;
        public const TwigTokens T_SEMI = (TwigTokens)1021;
        public const TwigTokens T_SPACESHIP = (TwigTokens)1022;
        public const TwigTokens Tab = (TwigTokens)1023;
        public const TwigTokens VARIABLE_BLOCK_BEGIN_WITH_TRIM = (TwigTokens)1024;
        /// <summary>
        /// 1025 is the highest number in the group, so a new editor-only kind would take 1026.
        /// </summary>
        public const TwigTokens VARIABLE_BLOCK_END_WITH_TRIM = (TwigTokens)1025;
    }
}
