/*
 * Gives a number to each token kind. GetNextToken on ITokenProvider returns that number as an int,
 * and ReinterpretingLexer casts it back to Tokens. One-character tokens use their character code,
 * and the named tokens go up from 258. Many members are aliases that share a value with another
 * member and add no token of their own. In a switch, an alias and its target are the same
 * constant, so only one of them may be used as a case.
 */
namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// PHP tokens. A one-character token has the value of its character, so <c>(Tokens)'('</c> is <see cref="T_LPAREN"/>;
    /// the others count from 258.
    /// </summary>
    public enum Tokens
    {
        /// <summary>End of the input.</summary>
        EOF = 0,
        /// <summary>
        /// These four names all have the value 0, which GetNextToken returns at the end of input.
        /// Because several names share the value, Enum.ToString on 0, and so SourceToken.ToString,
        /// may print any one of them.
        /// </summary>
        END = EOF,
        T_END = EOF,
        T_EOF = EOF,
        EndOfFile = EOF,

        // one-character tokens
        T_SEMI = 59,              // ;
        SEMI = T_SEMI,
        /// <summary>
        /// A one-character token keeps its character code, so the lexer can return the character
        /// cast to int. For example, ',' is 44 and ';' above is 59.
        /// </summary>
        T_COMMA = 44,             // ,
        T_LPAREN = 40,            // (
        T_RPAREN = 41,            // )
        T_LBRACKET = 91,          // [
        T_RBRACKET = 93,          // ]
        T_LBRACE = 123,           // {
        T_RBRACE = 125,           // }
        T_DOT = 46,               // .
        T_QUESTION = 63,          // ?
        T_COLON = 58,             // :
        T_EXCLAM = 33,            // !
        T_EQ = 61,                // =
        T_PLUS = 43,              // +
        T_MINUS = 45,             // -
        T_MUL = 42,               // *
        T_SLASH = 47,             // /
        T_PERCENT = 37,           // %
        T_PIPE = 124,             // |
        T_CARET = 94,             // ^
        T_TILDE = 126,            // ~
        T_LT = 60,                // <
        T_GT = 62,                // >
        T_AT = 64,                // @
        T_DOLLAR = 36,            // $
        T_DOUBLE_QUOTES = 34,     // "
        T_BACKQUOTE = 96,         // `
        /// <summary>A single quote, the delimiter of a string that has no interpolation.</summary>
        T_SINGLE_QUOTES = 39,

        // other names of the one-character tokens
        T_OPEN_PARENTHESIS = T_LPAREN,
        /// <summary>
        /// These names reuse the values of the tokens above them. Comparing a token to an alias is
        /// the same as comparing it to the alias's target.
        /// </summary>
        T_CLOSE_PARENTHESIS = T_RPAREN,
        T_OPEN_BRACES = T_LPAREN,
        T_CLOSE_BRACES = T_RPAREN,
        T_OPEN_BRACE = T_LPAREN,
        T_CLOSE_BRACE = T_RPAREN,
        T_OPEN_BRACKET = T_LBRACKET,
        T_CLOSE_BRACKET = T_RBRACKET,
        T_OPEN_RECT_BRACES = T_LBRACKET,
        T_CLOSE_RECT_BRACES = T_RBRACKET,
        T_OPEN_CURLY_BRACES = T_LBRACE,
        T_CLOSE_CURLY_BRACES = T_RBRACE,
        T_OPEN_CURLY_BRACE = T_LBRACE,
        T_CLOSE_CURLY_BRACE = T_RBRACE,
        T_OPEN_CURLY = T_LBRACE,
        T_CLOSE_CURLY = T_RBRACE,
        T_EQUAL = T_EQ,
        T_DOUBLE_QUOTE = T_DOUBLE_QUOTES,
        T_LGREATER = T_LT,
        T_GREATER = T_GT,

        // tokens of the PHP language
        /// <summary>A character that starts no token.</summary>
        T_ERROR = 258,
        /// <summary>
        /// Named tokens start at 258. That is above every one-byte character code, so they never
        /// equal a one-character token.
        /// </summary>
        T_INCLUDE = 259,
        T_INCLUDE_ONCE = 260,
        T_EVAL = 261,
        T_REQUIRE = 262,
        T_REQUIRE_ONCE = 263,
        T_LOGICAL_OR = 264,
        T_LOGICAL_XOR = 265,
        T_LOGICAL_AND = 266,
        T_PRINT = 267,
        T_YIELD = 268,
        T_YIELD_FROM = 269,
        /// <summary>
        /// The compound assignment operators take 270 to 282, ending with T_COALESCEEQUAL for ??=.
        /// </summary>
        T_PLUS_EQUAL = 270,
        T_MINUS_EQUAL = 271,
        T_MUL_EQUAL = 272,
        T_DIV_EQUAL = 273,
        T_CONCAT_EQUAL = 274,
        T_MOD_EQUAL = 275,
        T_AND_EQUAL = 276,
        T_OR_EQUAL = 277,
        T_XOR_EQUAL = 278,
        T_SL_EQUAL = 279,
        T_SR_EQUAL = 280,
        T_POW_EQUAL = 281,
        T_COALESCEEQUAL = 282,
        T_COALESCE = 283,
        T_BOOLEAN_OR = 284,
        T_BOOLEAN_AND = 285,
        /// <summary><c>&amp;</c> followed by a variable or <c>...</c>.</summary>
        T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG = 286,
        /// <summary>Any other <c>&amp;</c>.</summary>
        T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG = 287,
        T_IS_EQUAL = 288,
        T_IS_NOT_EQUAL = 289,
        T_IS_IDENTICAL = 290,
        T_IS_NOT_IDENTICAL = 291,
        T_SPACESHIP = 292,
        T_IS_SMALLER_OR_EQUAL = 293,
        T_IS_GREATER_OR_EQUAL = 294,
        T_SL = 295,
        T_SR = 296,
        T_INSTANCEOF = 297,
        T_INC = 298,
        T_DEC = 299,
        /// <summary>
        /// Each cast, such as (int) or (bool), is one token from 300 to 306, so the parser does not
        /// read it as parentheses around a name.
        /// </summary>
        T_INT_CAST = 300,
        T_DOUBLE_CAST = 301,
        T_STRING_CAST = 302,
        T_ARRAY_CAST = 303,
        T_OBJECT_CAST = 304,
        T_BOOL_CAST = 305,
        T_UNSET_CAST = 306,
        T_POW = 307,
        T_NEW = 308,
        T_CLONE = 309,
        T_EXIT = 310,
        T_IF = 311,
        T_ELSEIF = 312,
        T_ELSE = 313,
        T_ENDIF = 314,
        T_ECHO = 315,
        T_DO = 316,
        T_WHILE = 317,
        T_ENDWHILE = 318,
        T_FOR = 319,
        T_ENDFOR = 320,
        /// <summary>
        /// T_FOREACH is 322 and T_ENDFOR is 320. The number 321 belongs to T_INLINE_HTML, which is
        /// declared further down, so the values do not follow the order of declaration. Check any
        /// new number against the whole list.
        /// </summary>
        T_FOREACH = 322,
        T_ENDFOREACH = 323,
        T_DECLARE = 324,
        T_ENDDECLARE = 325,
        T_AS = 326,
        T_SWITCH = 327,
        T_ENDSWITCH = 328,
        T_CASE = 329,
        T_DEFAULT = 330,
        T_MATCH = 331,
        T_BREAK = 332,
        T_CONTINUE = 333,
        T_GOTO = 334,
        T_FUNCTION = 335,
        T_FN = 336,
        T_CONST = 337,
        T_RETURN = 338,
        T_TRY = 339,
        T_CATCH = 340,
        T_FINALLY = 341,
        T_THROW = 342,
        T_USE = 343,
        T_INSTEADOF = 344,
        T_GLOBAL = 345,
        T_STATIC = 346,
        T_ABSTRACT = 347,
        T_FINAL = 348,
        T_PRIVATE = 349,
        T_PROTECTED = 350,
        T_PUBLIC = 351,
        T_READONLY = 352,
        /// <summary><c>private(set)</c>.</summary>
        T_PRIVATE_SET = 353,
        /// <summary><c>protected(set)</c>.</summary>
        T_PROTECTED_SET = 354,
        /// <summary><c>public(set)</c>.</summary>
        T_PUBLIC_SET = 355,
        T_VAR = 356,
        T_UNSET = 357,
        T_ISSET = 358,
        T_EMPTY = 359,
        T_HALT_COMPILER = 360,
        T_CLASS = 361,
        T_TRAIT = 362,
        T_INTERFACE = 363,
        T_ENUM = 364,
        T_EXTENDS = 365,
        T_IMPLEMENTS = 366,
        T_NAMESPACE = 367,
        T_LIST = 368,
        T_ARRAY = 369,
        T_CALLABLE = 370,
        T_LINE = 371,
        T_FILE = 372,
        T_DIR = 373,
        T_CLASS_C = 374,
        T_TRAIT_C = 375,
        T_METHOD_C = 376,
        T_FUNC_C = 377,
        T_PROPERTY_C = 378,
        T_NS_C = 379,
        /// <summary>
        /// For T_LNUMBER the lexer fills SemanticValueType.Long, and for T_DNUMBER it fills Double.
        /// </summary>
        T_LNUMBER = 380,
        T_DNUMBER = 381,
        /// <summary>
        /// For T_STRING the lexer puts the name in SemanticValueType.String.
        /// </summary>
        T_STRING = 382,
        T_NAME_FULLY_QUALIFIED = 383,
        /// <summary>
        /// The numbers go from 383 to 385 here. The value 384 is taken by T_CLOSE_TAG below.
        /// </summary>
        T_NAME_RELATIVE = 385,
        T_NAME_QUALIFIED = 386,
        /// <summary>
        /// T_VARIABLE carries its name in SemanticValueType.String, without the $.
        /// </summary>
        T_VARIABLE = 387,
        /// <summary>Text outside the PHP tags.</summary>
        T_INLINE_HTML = 321,
        T_ENCAPSED_AND_WHITESPACE = 388,
        T_CONSTANT_ENCAPSED_STRING = 389,
        /// <summary>The variable name in <c>"${name}"</c>.</summary>
        T_STRING_VARNAME = 390,
        /// <summary>A number used as an offset in a string: <c>"$a[0]"</c>.</summary>
        T_NUM_STRING = 391,
        T_OBJECT_OPERATOR = 392,
        T_NULLSAFE_OBJECT_OPERATOR = 393,
        T_DOUBLE_ARROW = 394,
        T_COMMENT = 395,
        T_DOC_COMMENT = 396,
        T_OPEN_TAG = 397,
        T_OPEN_TAG_WITH_ECHO = 398,
        /// <summary>
        /// T_CLOSE_TAG uses 384, the number skipped among the name tokens above.
        /// </summary>
        T_CLOSE_TAG = 384,
        T_WHITESPACE = 399,
        T_START_HEREDOC = 400,
        T_END_HEREDOC = 401,
        /// <summary><c>${</c> in a string.</summary>
        T_DOLLAR_OPEN_CURLY_BRACES = 402,
        /// <summary><c>{</c> that starts an expression in a string: <c>"{$a}"</c>.</summary>
        T_CURLY_OPEN = 403,
        T_DOUBLE_COLON = 404,
        T_NS_SEPARATOR = 405,
        T_ELLIPSIS = 406,
        /// <summary><c>#[</c>.</summary>
        T_ATTRIBUTE = 407,
        /// <summary>
        /// These two are aliases. T_HEREDOC_END equals T_END_HEREDOC (401), and T_ARROW equals T_FN
        /// (336).
        /// </summary>
        T_HEREDOC_END = T_END_HEREDOC,
        T_ARROW = T_FN,

        // tokens the lexer does not produce; they are given by the tools that reinterpret the tokens
        // (contextual keywords, parts of doc comments and of formatted code)
        T_NOWDOC = 408,
        /// <summary>
        /// These values carry on from 408, after T_ATTRIBUTE (407), so none of them equals a token
        /// the lexer reads.
        /// </summary>
        T_IDENTIFIER = 409,
        T_TYPE = 410,
        T_GET = 411,
        T_SET = 412,
        T_NULL = 413,
        T_TRUE = 414,
        T_FALSE = 415,
        T_IMMUTABLE = 416,
        T_WITH = 417,
        T_IMPORT = 418,
        T_VARIABLE_NAME = 419,
        T_CLOSE_TAG_WITH_REPLACED_NEW_LINE = 420,
        T_CURLY_BRACE_SHORTCUTS_CLOSE = 421,
        T_CHARACTER = 422,
        T_DOCBLOCK_TEXT = 423,
        T_DOCBLOCK_VARIABLE = 424,
        T_DOCBLOCK_DELIMITER = 425,
        T_ATDOCBLOCK_TYPE_NAME = 426,
        T_ATDOCBLOCK_OPTIONAL = 427,
        T_PARAM = 428,
        T_PROPERTY = 429,
        T_EXCEPTION = 430,

        // token classes of the template (Twig) lexers: the colouring classes and the expected tokens
        // reported when a template tag cannot be parsed
        T_Operator = 431,
        /// <summary>
        /// The template token classes take 431 to 441 and so stay clear of every PHP token above.
        /// </summary>
        T_Keyword = 432,
        T_Punctuation = 433,
        T_Text = 434,
        T_T = 435,
        T_TEXT = 436,
        T_COMMENT_END = 437,
        T_PRINT_END = 438,
        T_BLOCK_END = 439,
        T_VERBATIM = 440,
        /// <summary>
        /// START_INLINE_BLOCK is the last value, 441, and, unlike the others, it has no T_ prefix.
        /// </summary>
        START_INLINE_BLOCK = 441,
    }
}
