/*
 * Numbers the token kinds of Twig source. These are single-character operators and punctuation,
 * extra operators, lexer structure markers such as block, variable, comment and string boundaries,
 * keywords and tests, and control values for errors and end of input. Every value is set
 * explicitly, and values do not follow declaration order.
 */
using Renvilia.PHP.Syntax;



namespace Renvilia.Twig.Parser

{

	/// <summary>

	/// Type of token in Twig code.

	/// </summary>

	public enum TwigTokens : int

	{

		#region Fixed Types.



		#region Operators.



		/// <summary>
		/// Single-character kinds use the character's code, for example '%' is 37 and '(' is 40.
		/// </summary>
		PERCENT_TYPE /* '%'		- T_MOD */      = 37,

		T_LPAREN /* '('	- T_OPEN_PARENTHESIS */      = 40,

		T_RPAREN /* ')'	- T_CLOSE_PARENTHESIS */      = 41,

		MUL_TYPE /* '*'		- T_MUL */      = 42,

		PLUS_TYPE /* '+'		- T_ADD */      = 43,

		T_COMMA /* ','		- T_COMMA */      = 44,

		MINUS_TYPE /* '-'		- T_SUB */      = 45,

		T_DOT /* '.'		- T_DOT */      = 46,

		SLASH_TYPE /* '/'		- T_DIV */      = 47,

		T_COLON /* ':'		- T_COLON */      = 58,

		LT_TYPE /* '<'		- T_LOWER_THAN */      = 60,

		EQ_TYPE /* '='		- T_EQUAL */      = 61,

		GT_TYPE /* '>'		- T_GREATER_THAN */      = 62,

		T_QUESTION /* '?'		- T_QUESTION */      = 63,

		T_LBRACKET /* '['	- T_OPEN_BRACKET */      = 91,

		T_RBRACKET /* ']'	- T_CLOSE_BRACKET */      = 93,

		T_LBRACE /* '{'	- T_OPEN_BRACE */   = 123,

		T_RBRACE /* '}'	- T_CLOSE_BRACE */   = 125,

		TILDE_TYPE /* '~'		- T_CONCAT */   = 126,

		T_PIPE /* '|'		- T_PIPE */   = 124,

		#endregion



		#region Custom extra operators.



		/// <summary>
		/// Multi-character and named operators take values from 127 upward, above the
		/// single-character codes.
		/// </summary>
		POWER_TYPE = 127,

		UNINUS = 133,

		UNIPLUS = 134,

		IS_TYPE = 128,

		DIV_ROUND_TYPE = 129,

		IN_TYPE = 131,

		SEQUENCE_TYPE = 130,

		COALESCE_TYPE = 132,

		LEQ_TYPE = 133,

		GEQ_TYPE = 134,

		NEQ_TYPE = 135,

		EQUAL_TYPE = 136,

		OR_TYPE = 137,

		MATCHES_TYPE = 138,

		B_XOR_TYPE = 139,

		B_AND_TYPE = 140,

		B_OR_TYPE = 141,

		NOT_TYPE = 142,

		AND_TYPE = 143,

		ENDS_WITH_END_TYPE = 144,

		STARTS_WITH_TYPE = 145,

		NOT_IN_TYPE = 146,

		IS_NOT_TYPE = 147,

		NEG = 153,



		/// <summary>
		/// Structural kinds from the lexer, numbered 100 to 121: text, block and variable
		/// delimiters, names, numbers, strings, comments, whitespace and raw data boundaries.
		/// </summary>
		BLOCK_START_TYPE = 101,
		TEXT_TYPE = 100,
		VAR_START_TYPE = 102,
		BLOCK_END_TYPE = 103,
		VAR_END_TYPE = 104,
		NAME_TYPE = 105,
		NUMBER_TYPE = 106,
		STRING_TYPE = 107,
		OPERATOR_TYPE = 108,
		PUNCTUATION_TYPE = 109,
		INTERPOLATION_START_TYPE = 110,
		INTERPOLATION_END_TYPE = 111,
		COMMENT_TYPE = 112,
		WHITESPACE_TYPE = 113,
		BLOCK_LINE_TYPE = 114,
		RAW_DATA_START_TYPE = 115,
		RAW_DATA_END_TYPE = 116,
		COMMENT_START_TYPE = 117,
		COMMENT_END_TYPE = 118,
		STRING_START_TYPE = 119,
		STRING_END_TYPE = 120,
		RAW_TYPE = 121,


		#endregion



		#region Keywords



		/// <summary>
		/// Keyword and test kinds start here; their values are not assigned in declaration order.
		/// </summary>
		EXTENDS_TYPE = 167,



		/// <summary>

		/// Values like true and false. 

		/// </summary>

		TRUE_TYPE = 148,

		FALSE_TYPE = 149,

		NONE_TYPE = 150,

		NULL_TYPE = 151,

		EVEN_TYPE = 152,

		ODD_TYPE = 153,

		DEFINED_TYPE = 200,

		CONSTANT_TYPE = 155,

		EMPTY_TYPE = 156,

		DIVISIBLE_TYPE = 157,

		BY_TYPE = 158,

		SAME_TYPE = 159,

		AS_TYPE = 160,

		ITERABLE_TYPE = 161,

		SELF_TYPE = 162,

		CONTEXT_TYPE = 163,

		CHARSET_TYPE = 164,



		/// <summary>

		/// Keywords according to https://twig.symfony.com/doc/2.x/tags/index.html

		/// </summary>

		FOR_TYPE = 165,

		/// <summary>
		/// Opening tags and their END counterparts are listed together, for example IF_TYPE 166 and
		/// ENDIF_TYPE 191.
		/// </summary>
		IF_TYPE = 166,

		INCLUDE_TYPE = 168,

		BLOCK_TYPE = 169,

		USE_TYPE = 170,

		FILTER_TYPE = 171,

		MACRO_TYPE = 172,

		IMPORT_TYPE = 173,

		FROM_TYPE = 174,

		SET_TYPE = 175,

		SPACELESS_TYPE = 176,

		FLUSH_TYPE = 177,

		DO_TYPE = 178,

		EMBED_TYPE = 179,

		WITH_TYPE = 180,

		AUTOESCAPE_TYPE = 181,

		ENDFOR_TYPE = 182,

		ENDAUTOESCAPE_TYPE = 183,

		ENDBLOCK_TYPE = 184,

		ONLY_TYPE = 185,

		IGNORE_TYPE = 186,

		MISSING_TYPE = 187,

		ENDFILTER_TYPE = 188,

		ENDWITH_TYPE = 189,

		ENDSET_TYPE = 190,

		ENDIF_TYPE = 191,

		ENDEMBED_TYPE = 192,

		ELSE_TYPE = 193,

		ELSEIF_TYPE = 194,

		ENDMACRO_TYPE = 195,

		ENDSPACELESS_TYPE = 196,



		#endregion



		#endregion



		#region Control Types



		/// <summary>
		/// EOF is 0, so the default value of a TwigTokens variable reads as EOF.
		/// </summary>
		T_ERROR = 222,



		/// <summary>

		/// End Of File token.

		/// </summary>

		EOF = 0,

		#endregion

	}

}
