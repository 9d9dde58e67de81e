/*
 * Builds the LALR(1) tables for the Twig grammar from the text tables above, in the static
 * constructor. A local Symbol function turns every symbol name into an integer code: "error"
 * becomes the error token, capitalised names become TwigTokens values, and any other name becomes
 * a negative non-terminal code assigned in order of first appearance. The precedence table is read
 * first, giving each listed token a level and associativity. Each production string is then split
 * into left side, right-side symbols and an optional %prec level, and stored as a Rule at its own
 * number. The rules and token precedences go to LalrTables, and its states are kept along with the
 * non-terminal names.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;

namespace Renvilia.Twig.Parser
{
    /// <summary>
    /// The Twig grammar. Productions are numbered as the cases of <c>DoAction</c>; the LALR(1) states
    /// are built from them once, when the type is first used.
    /// </summary>
    public partial class TwigParser : ShiftReduceParser<SemanticValueType, Span>
    {
        /// <summary>
        /// Operator precedence, lowest first, as Twig orders its operators. Names in capitals are tokens of
        /// <see cref="TwigTokens"/>; UNARY is the level of unary minus and plus (used with <c>%prec</c>).
        /// </summary>
        private static readonly (Associativity Assoc, string[] Tokens)[] Precedence =
        {
            (Associativity.Right, new[] { "T_QUESTION", "T_COLON" }),
            (Associativity.Left, new[] { "OR_TYPE" }),
            (Associativity.Left, new[] { "AND_TYPE" }),
            (Associativity.Left, new[] { "B_OR_TYPE" }),
            (Associativity.Left, new[] { "B_XOR_TYPE" }),
            (Associativity.Left, new[] { "B_AND_TYPE" }),
            (Associativity.Left, new[] { "EQUAL_TYPE", "NEQ_TYPE", "LT_TYPE", "GT_TYPE", "LEQ_TYPE", "GEQ_TYPE", "IN_TYPE", "NOT_IN_TYPE", "MATCHES_TYPE", "STARTS_WITH_TYPE", "ENDS_WITH_END_TYPE" }),
            (Associativity.Left, new[] { "SEQUENCE_TYPE" }),
            (Associativity.Left, new[] { "PLUS_TYPE", "MINUS_TYPE" }),
            (Associativity.Left, new[] { "TILDE_TYPE" }),
            (Associativity.Right, new[] { "NOT_TYPE" }),
            (Associativity.Left, new[] { "MUL_TYPE", "SLASH_TYPE", "DIV_ROUND_TYPE", "PERCENT_TYPE" }),
            (Associativity.Left, new[] { "IS_TYPE", "IS_NOT_TYPE" }),
            (Associativity.Right, new[] { "POWER_TYPE" }),
            (Associativity.Right, new[] { "COALESCE_TYPE" }),
            (Associativity.Right, new[] { "UNARY" }),
            (Associativity.Left, new[] { "T_PIPE" }),
            (Associativity.Left, new[] { "T_DOT", "T_LBRACKET" }),
        };

        /// <summary>
        /// Productions by number: <c>lhs: symbols [%prec LEVEL]</c>. Lower-case names are non-terminals,
        /// <c>error</c> is the error token. Rules after 216 have no action: they resynchronise after a
        /// syntax error at the end of the tag, or keep the statements before a tag left open at the end of the file.
        /// </summary>
        private static readonly string[] Productions =
        {
            /*   1 */ "$accept: template EOF",
            /*   2 */ "template: statements",
            /*   3 */ "statements: statements statement",
            /*   4 */ "statements: statements extends_tag",
            /*   5 */ "statements: statements for_tag",
            /*   6 */ "statements: statements if_tag",
            /*   7 */ "statements: statements embed_tag",
            /*   8 */ "statements: statements spaceless_tag",
            /*   9 */ "statements: statements autoescape_tag",
            /*  10 */ "statements: statements filter_tag",
            /*  11 */ "statements: statements with_tag",
            /*  12 */ "statements: statements set_tag",
            /*  13 */ "statements: statements macro_tag",
            /*  14 */ "statements:",
            /*  15 */ "backup_variables:",
            /*  16 */ "for_tag: BLOCK_START_TYPE FOR_TYPE for_variables IN_TYPE expr BLOCK_END_TYPE backup_variables statements BLOCK_START_TYPE ENDFOR_TYPE BLOCK_END_TYPE",
            /*  17 */ "for_tag: BLOCK_START_TYPE FOR_TYPE for_variables IN_TYPE expr backup_variables IF_TYPE expr BLOCK_END_TYPE statements BLOCK_START_TYPE ENDFOR_TYPE BLOCK_END_TYPE",
            /*  18 */ "for_tag: BLOCK_START_TYPE FOR_TYPE for_variables IN_TYPE expr BLOCK_END_TYPE backup_variables statements BLOCK_START_TYPE ELSE_TYPE BLOCK_END_TYPE statements BLOCK_START_TYPE ENDFOR_TYPE BLOCK_END_TYPE",
            /*  19 */ "for_tag: BLOCK_START_TYPE FOR_TYPE for_variables IN_TYPE expr backup_variables IF_TYPE expr BLOCK_END_TYPE statements BLOCK_START_TYPE ELSE_TYPE BLOCK_END_TYPE statements BLOCK_START_TYPE ENDFOR_TYPE BLOCK_END_TYPE",
            /*  20 */ "elseif: ELSEIF_TYPE expr BLOCK_END_TYPE statements BLOCK_START_TYPE",
            /*  21 */ "elseif_list: elseif",
            /*  22 */ "elseif_list: elseif_list elseif",
            /*  23 */ "if_tag: BLOCK_START_TYPE IF_TYPE expr BLOCK_END_TYPE statements BLOCK_START_TYPE ENDIF_TYPE BLOCK_END_TYPE",
            /*  24 */ "if_tag: BLOCK_START_TYPE IF_TYPE expr BLOCK_END_TYPE statements BLOCK_START_TYPE ELSE_TYPE BLOCK_END_TYPE statements BLOCK_START_TYPE ENDIF_TYPE BLOCK_END_TYPE",
            /*  25 */ "if_tag: BLOCK_START_TYPE IF_TYPE expr BLOCK_END_TYPE statements BLOCK_START_TYPE elseif_list ENDIF_TYPE BLOCK_END_TYPE",
            /*  26 */ "if_tag: BLOCK_START_TYPE IF_TYPE expr BLOCK_END_TYPE statements BLOCK_START_TYPE elseif_list ELSE_TYPE BLOCK_END_TYPE statements BLOCK_START_TYPE ENDIF_TYPE BLOCK_END_TYPE",
            /*  27 */ "embed_template:",
            /*  28 */ "embed_tag: BLOCK_START_TYPE EMBED_TYPE expr BLOCK_END_TYPE embed_template statements BLOCK_START_TYPE ENDEMBED_TYPE BLOCK_END_TYPE",
            /*  29 */ "spaceless_tag: BLOCK_START_TYPE SPACELESS_TYPE BLOCK_END_TYPE statements BLOCK_START_TYPE ENDSPACELESS_TYPE BLOCK_END_TYPE",
            /*  30 */ "escape_strategy:",
            /*  31 */ "autoescape_tag: BLOCK_START_TYPE AUTOESCAPE_TYPE STRING_TYPE escape_strategy BLOCK_END_TYPE statements BLOCK_START_TYPE ENDAUTOESCAPE_TYPE BLOCK_END_TYPE",
            /*  32 */ "escape_off:",
            /*  33 */ "autoescape_tag: BLOCK_START_TYPE AUTOESCAPE_TYPE FALSE_TYPE escape_off BLOCK_END_TYPE statements BLOCK_START_TYPE ENDAUTOESCAPE_TYPE BLOCK_END_TYPE",
            /*  34 */ "escape_on:",
            /*  35 */ "autoescape_tag: BLOCK_START_TYPE AUTOESCAPE_TYPE TRUE_TYPE escape_on BLOCK_END_TYPE statements BLOCK_START_TYPE ENDAUTOESCAPE_TYPE BLOCK_END_TYPE",
            /*  36 */ "escape_default:",
            /*  37 */ "autoescape_tag: BLOCK_START_TYPE AUTOESCAPE_TYPE escape_default BLOCK_END_TYPE statements BLOCK_START_TYPE ENDAUTOESCAPE_TYPE BLOCK_END_TYPE",
            /*  38 */ "filter_names: identifier",
            /*  39 */ "filter_names: filter_names T_PIPE identifier",
            /*  40 */ "filter_tag: BLOCK_START_TYPE FILTER_TYPE filter_names BLOCK_END_TYPE statements BLOCK_START_TYPE ENDFILTER_TYPE BLOCK_END_TYPE",
            /*  41 */ "with_tag: BLOCK_START_TYPE WITH_TYPE BLOCK_END_TYPE statements BLOCK_START_TYPE ENDWITH_TYPE BLOCK_END_TYPE",
            /*  42 */ "with_tag: BLOCK_START_TYPE WITH_TYPE expr BLOCK_END_TYPE statements BLOCK_START_TYPE ENDWITH_TYPE BLOCK_END_TYPE",
            /*  43 */ "with_tag: BLOCK_START_TYPE WITH_TYPE expr ONLY_TYPE BLOCK_END_TYPE statements BLOCK_START_TYPE ENDWITH_TYPE BLOCK_END_TYPE",
            /*  44 */ "set_names: identifier T_COMMA identifier",
            /*  45 */ "set_names: set_names T_COMMA identifier",
            /*  46 */ "set_values: expr T_COMMA expr",
            /*  47 */ "set_values: set_values T_COMMA expr",
            /*  48 */ "set_tag: BLOCK_START_TYPE SET_TYPE identifier BLOCK_END_TYPE statements BLOCK_START_TYPE ENDSET_TYPE BLOCK_END_TYPE",
            /*  49 */ "set_tag: BLOCK_START_TYPE SET_TYPE identifier EQ_TYPE expr BLOCK_END_TYPE",
            /*  50 */ "set_tag: BLOCK_START_TYPE SET_TYPE set_names EQ_TYPE set_values BLOCK_END_TYPE",
            /*  51 */ "macro_parameter: identifier",
            /*  52 */ "macro_parameter: identifier EQ_TYPE expr",
            /*  53 */ "macro_parameters: macro_parameter",
            /*  54 */ "macro_parameters: macro_parameters T_COMMA macro_parameter",
            /*  55 */ "macro_parameters: macro_parameters T_COMMA",
            /*  56 */ "macro_tag: BLOCK_START_TYPE MACRO_TYPE identifier T_LPAREN macro_parameters T_RPAREN BLOCK_END_TYPE statements BLOCK_START_TYPE ENDMACRO_TYPE BLOCK_END_TYPE",
            /*  57 */ "macro_tag: BLOCK_START_TYPE MACRO_TYPE identifier T_LPAREN T_RPAREN BLOCK_END_TYPE statements BLOCK_START_TYPE ENDMACRO_TYPE BLOCK_END_TYPE",
            /*  58 */ "macro_tag: BLOCK_START_TYPE MACRO_TYPE identifier T_LPAREN macro_parameters T_RPAREN BLOCK_END_TYPE statements BLOCK_START_TYPE ENDMACRO_TYPE identifier BLOCK_END_TYPE",
            /*  59 */ "macro_tag: BLOCK_START_TYPE MACRO_TYPE identifier T_LPAREN T_RPAREN BLOCK_END_TYPE statements BLOCK_START_TYPE ENDMACRO_TYPE identifier BLOCK_END_TYPE",
            /*  60 */ "statement: TEXT_TYPE",
            /*  61 */ "statement: block_tag",
            /*  62 */ "statement: print",
            /*  63 */ "statement: use_tag",
            /*  64 */ "statement: block_display",
            /*  65 */ "statement: verbatim",
            /*  66 */ "statement: import_tag",
            /*  67 */ "statement: from_tag",
            /*  68 */ "statement: include_tag",
            /*  69 */ "block_end: BLOCK_START_TYPE ENDBLOCK_TYPE BLOCK_END_TYPE",
            /*  70 */ "block_end: BLOCK_START_TYPE ENDBLOCK_TYPE identifier BLOCK_END_TYPE",
            /*  71 */ "block_name:",
            /*  72 */ "block_tag: BLOCK_START_TYPE BLOCK_TYPE identifier block_name BLOCK_END_TYPE statements block_end",
            /*  73 */ "print: VAR_START_TYPE expr VAR_END_TYPE",
            /*  74 */ "use_tag: BLOCK_START_TYPE USE_TYPE STRING_TYPE BLOCK_END_TYPE",
            /*  75 */ "use_tag: BLOCK_START_TYPE USE_TYPE STRING_TYPE WITH_TYPE identifier BLOCK_END_TYPE",
            /*  76 */ "use_tag: BLOCK_START_TYPE USE_TYPE STRING_TYPE WITH_TYPE identifier AS_TYPE identifier BLOCK_END_TYPE",
            /*  77 */ "extends_tag: BLOCK_START_TYPE EXTENDS_TYPE expr BLOCK_END_TYPE",
            /*  78 */ "block_display: BLOCK_START_TYPE BLOCK_TYPE identifier expr BLOCK_END_TYPE",
            /*  79 */ "block_display: VAR_START_TYPE BLOCK_TYPE T_LPAREN expressions T_RPAREN VAR_END_TYPE",
            /*  80 */ "verbatim: RAW_DATA_START_TYPE RAW_TYPE RAW_DATA_END_TYPE",
            /*  81 */ "import_tag: BLOCK_START_TYPE IMPORT_TYPE expr AS_TYPE identifier BLOCK_END_TYPE",
            /*  82 */ "import_name: identifier",
            /*  83 */ "import_name: identifier AS_TYPE identifier",
            /*  84 */ "import_names: import_name",
            /*  85 */ "import_names: import_names T_COMMA import_name",
            /*  86 */ "import_names: import_names T_COMMA",
            /*  87 */ "from_tag: BLOCK_START_TYPE FROM_TYPE expr IMPORT_TYPE import_names BLOCK_END_TYPE",
            /*  88 */ "include_tag: BLOCK_START_TYPE INCLUDE_TYPE expr BLOCK_END_TYPE",
            /*  89 */ "include_tag: BLOCK_START_TYPE INCLUDE_TYPE expr IGNORE_TYPE MISSING_TYPE BLOCK_END_TYPE",
            /*  90 */ "include_tag: BLOCK_START_TYPE INCLUDE_TYPE expr ONLY_TYPE BLOCK_END_TYPE",
            /*  91 */ "include_tag: BLOCK_START_TYPE INCLUDE_TYPE expr IGNORE_TYPE MISSING_TYPE ONLY_TYPE BLOCK_END_TYPE",
            /*  92 */ "include_tag: BLOCK_START_TYPE INCLUDE_TYPE expr WITH_TYPE expr BLOCK_END_TYPE",
            /*  93 */ "include_tag: BLOCK_START_TYPE INCLUDE_TYPE expr IGNORE_TYPE MISSING_TYPE WITH_TYPE expr BLOCK_END_TYPE",
            /*  94 */ "include_tag: BLOCK_START_TYPE INCLUDE_TYPE expr WITH_TYPE expr ONLY_TYPE BLOCK_END_TYPE",
            /*  95 */ "include_tag: BLOCK_START_TYPE INCLUDE_TYPE expr IGNORE_TYPE MISSING_TYPE WITH_TYPE expr ONLY_TYPE BLOCK_END_TYPE",
            /*  96 */ "for_variables: identifier",
            /*  97 */ "for_variables: for_variables T_COMMA identifier",
            /*  98 */ "expressions: expr",
            /*  99 */ "expressions: expressions T_COMMA expr",
            /* 100 */ "expressions: expressions T_COMMA",
            /* 101 */ "hash_item: expr",
            /* 102 */ "hash_item: expr T_COLON expr",
            /* 103 */ "hash_items: hash_item",
            /* 104 */ "hash_items: hash_items T_COMMA hash_item",
            /* 105 */ "hash_items: hash_items T_COMMA",
            /* 106 */ "array: T_LBRACKET T_RBRACKET",
            /* 107 */ "hash: T_LBRACE hash_items T_RBRACE",
            /* 108 */ "array: T_LBRACKET expressions T_RBRACKET",
            /* 109 */ "hash: T_LBRACE T_RBRACE",
            /* 110 */ "argument: expr",
            /* 111 */ "argument: identifier EQ_TYPE expr",
            /* 112 */ "arguments: argument",
            /* 113 */ "arguments: arguments T_COMMA argument",
            /* 114 */ "arguments: arguments T_COMMA",
            /* 115 */ "expr: literal",
            /* 116 */ "expr: expr T_QUESTION T_COLON expr",
            /* 117 */ "expr: expr T_QUESTION expr",
            /* 118 */ "expr: expr T_QUESTION expr T_COLON expr",
            /* 119 */ "expr: expr T_PIPE identifier",
            /* 120 */ "expr: expr T_PIPE identifier T_LPAREN T_RPAREN",
            /* 121 */ "expr: expr T_PIPE identifier T_LPAREN arguments T_RPAREN",
            /* 122 */ "expr: identifier T_LPAREN T_RPAREN",
            /* 123 */ "expr: identifier T_LPAREN arguments T_RPAREN",
            /* 124 */ "expr: expr POWER_TYPE expr",
            /* 125 */ "expr: expr DIV_ROUND_TYPE expr",
            /* 126 */ "expr: expr SEQUENCE_TYPE expr",
            /* 127 */ "expr: expr COALESCE_TYPE expr",
            /* 128 */ "expr: expr IN_TYPE expr",
            /* 129 */ "expr: expr LEQ_TYPE expr",
            /* 130 */ "expr: expr GEQ_TYPE expr",
            /* 131 */ "expr: expr NEQ_TYPE expr",
            /* 132 */ "expr: expr EQUAL_TYPE expr",
            /* 133 */ "expr: expr MATCHES_TYPE expr",
            /* 134 */ "expr: expr OR_TYPE expr",
            /* 135 */ "expr: expr B_XOR_TYPE expr",
            /* 136 */ "expr: expr B_AND_TYPE expr",
            /* 137 */ "expr: expr B_OR_TYPE expr",
            /* 138 */ "expr: expr AND_TYPE expr",
            /* 139 */ "expr: expr ENDS_WITH_END_TYPE expr",
            /* 140 */ "expr: expr STARTS_WITH_TYPE expr",
            /* 141 */ "expr: expr NOT_IN_TYPE expr",
            /* 142 */ "expr: expr IS_TYPE expr",
            /* 143 */ "expr: expr IS_NOT_TYPE expr",
            /* 144 */ "expr: expr IS_TYPE NULL_TYPE",
            /* 145 */ "expr: expr IS_NOT_TYPE NULL_TYPE",
            /* 146 */ "expr: expr IS_TYPE ODD_TYPE",
            /* 147 */ "expr: expr IS_NOT_TYPE ODD_TYPE",
            /* 148 */ "expr: expr IS_TYPE EVEN_TYPE",
            /* 149 */ "expr: expr IS_NOT_TYPE EVEN_TYPE",
            /* 150 */ "expr: expr IS_TYPE DEFINED_TYPE",
            /* 151 */ "expr: expr IS_NOT_TYPE DEFINED_TYPE",
            /* 152 */ "expr: BLOCK_TYPE T_LPAREN expressions T_RPAREN IS_TYPE DEFINED_TYPE",
            /* 153 */ "expr: BLOCK_TYPE T_LPAREN expressions T_RPAREN IS_NOT_TYPE DEFINED_TYPE",
            /* 154 */ "expr: expr IS_TYPE SAME_TYPE AS_TYPE T_LPAREN expressions T_RPAREN",
            /* 155 */ "expr: expr IS_NOT_TYPE SAME_TYPE AS_TYPE T_LPAREN expressions T_RPAREN",
            /* 156 */ "expr: expr IS_TYPE DIVISIBLE_TYPE BY_TYPE T_LPAREN expressions T_RPAREN",
            /* 157 */ "expr: expr IS_NOT_TYPE DIVISIBLE_TYPE BY_TYPE T_LPAREN expressions T_RPAREN",
            /* 158 */ "expr: expr IS_TYPE CONSTANT_TYPE T_LPAREN expressions T_RPAREN",
            /* 159 */ "expr: expr IS_NOT_TYPE CONSTANT_TYPE T_LPAREN expressions T_RPAREN",
            /* 160 */ "expr: expr IS_TYPE EMPTY_TYPE",
            /* 161 */ "expr: expr IS_NOT_TYPE EMPTY_TYPE",
            /* 162 */ "expr: expr IS_TYPE ITERABLE_TYPE",
            /* 163 */ "expr: expr IS_NOT_TYPE ITERABLE_TYPE",
            /* 164 */ "expr: expr LT_TYPE expr",
            /* 165 */ "expr: expr GT_TYPE expr",
            /* 166 */ "expr: expr TILDE_TYPE expr",
            /* 167 */ "expr: expr MINUS_TYPE expr",
            /* 168 */ "expr: expr PLUS_TYPE expr",
            /* 169 */ "expr: expr PERCENT_TYPE expr",
            /* 170 */ "expr: expr SLASH_TYPE expr",
            /* 171 */ "expr: expr MUL_TYPE expr",
            /* 172 */ "expr: MINUS_TYPE expr %prec UNARY",
            /* 173 */ "expr: PLUS_TYPE expr %prec UNARY",
            /* 174 */ "expr: NOT_TYPE expr",
            /* 175 */ "expr: expr T_DOT identifier T_LPAREN T_RPAREN",
            /* 176 */ "expr: expr T_DOT identifier T_LPAREN expressions T_RPAREN",
            /* 177 */ "expr: expr T_DOT identifier",
            /* 178 */ "expr: expr T_DOT NUMBER_TYPE",
            /* 179 */ "expr: expr T_LBRACKET expr T_RBRACKET",
            /* 180 */ "expr: name",
            /* 181 */ "expr: T_LPAREN expr T_RPAREN",
            /* 182 */ "expr: expr T_LBRACKET expr T_COLON expr T_RBRACKET",
            /* 183 */ "expr: expr T_LBRACKET expr T_COLON T_RBRACKET",
            /* 184 */ "expr: expr T_LBRACKET T_COLON expr T_RBRACKET",
            /* 185 */ "expr: reserved_name",
            /* 186 */ "expr: string",
            /* 187 */ "identifier: NAME_TYPE",
            /* 188 */ "identifier: INCLUDE_TYPE",
            /* 189 */ "identifier: BLOCK_TYPE",
            /* 190 */ "identifier: CONSTANT_TYPE",
            /* 191 */ "identifier: EVEN_TYPE",
            /* 192 */ "identifier: ODD_TYPE",
            /* 193 */ "identifier: DEFINED_TYPE",
            /* 194 */ "identifier: EMPTY_TYPE",
            /* 195 */ "identifier: ITERABLE_TYPE",
            /* 196 */ "name: NAME_TYPE",
            /* 197 */ "name: EVEN_TYPE",
            /* 198 */ "name: ODD_TYPE",
            /* 199 */ "name: DEFINED_TYPE",
            /* 200 */ "name: EMPTY_TYPE",
            /* 201 */ "name: ITERABLE_TYPE",
            /* 202 */ "name: SAME_TYPE",
            /* 203 */ "name: DIVISIBLE_TYPE",
            /* 204 */ "reserved_name: SELF_TYPE",
            /* 205 */ "reserved_name: CONTEXT_TYPE",
            /* 206 */ "reserved_name: CHARSET_TYPE",
            /* 207 */ "literal: TRUE_TYPE",
            /* 208 */ "literal: FALSE_TYPE",
            /* 209 */ "literal: NULL_TYPE",
            /* 210 */ "literal: NUMBER_TYPE",
            /* 211 */ "literal: array",
            /* 212 */ "literal: hash",
            /* 213 */ "string: STRING_TYPE",
            /* 214 */ "string: string INTERPOLATION_START_TYPE expr INTERPOLATION_END_TYPE",
            /* 215 */ "string: string INTERPOLATION_START_TYPE expr INTERPOLATION_END_TYPE STRING_TYPE",
            /* 216 */ "literal: NONE_TYPE",
            /* 217 */ "statement: BLOCK_START_TYPE error BLOCK_END_TYPE",
            /* 218 */ "statement: VAR_START_TYPE error VAR_END_TYPE",
            /* 219 */ "statements: statements error",
        };

        static TwigParser()
        {
            // The namespace and both environment class names are built here, in the same static
            // constructor, so they exist before any parser instance is created.
            Twig_Namespace = new[] { new Name("Twig") };
            // The environment class is named without a namespace, as the single name
            // Twig_Environment.
            Twig_Environment = new QualifiedName(new Name("Twig_Environment"));
            // The environment class is also named as Environment qualified by the Twig namespace
            // built just above, so both spellings are available.
            Twig_Environment_2 = new QualifiedName(new Name("Environment"), Twig_Namespace);

            // Slot 0 holds an empty string and is never handed out. The first non-terminal
            // therefore gets index 1, every non-terminal code is -1 or lower, and
            // nonTerminals[-code] gives back the name of a code.
            var nonTerminalNames = new List<string> { string.Empty };
            // Maps each non-terminal name to its index, so a name met again reuses the code from
            // its first appearance.
            var nonTerminalIndex = new Dictionary<string, int>();
            // Classifies a symbol by its spelling alone. The caller must never pass an empty
            // string, because name[0] would throw; the split below drops empty entries, so this
            // cannot happen.
            int Symbol(string name)
            {
                // This check comes first because "error" is lower case and would otherwise be
                // numbered as a new non-terminal.
                if (name == "error")
                {
                    // The error token used by rules 217 to 219 gets the fixed code from
                    // ErrorTokenCode rather than a TwigTokens value.
                    return ErrorTokenCode;
                }
                // Any name starting with a capital letter is a terminal. "$accept" starts with
                // '$', which is not upper case, so it is treated as a non-terminal.
                if (char.IsUpper(name[0]))
                {
                    // Enum.Parse throws ArgumentException for a name that is not a TwigTokens
                    // member. A misspelled token in a production therefore makes the static
                    // constructor fail, and each later use of the type throws
                    // TypeInitializationException.
                    return (int)(TwigTokens)Enum.Parse(typeof(TwigTokens), name);
                }
                // The first time a non-terminal appears it gets the next free index, which is the
                // current list length.
                if (!nonTerminalIndex.TryGetValue(name, out int index))
                {
                    // Index and list entry are assigned together, so nonTerminalNames[index]
                    // always equals name. For example, "$accept" in rule 1 gets 1, "template" gets
                    // 2 and "statements" in rule 2 gets 3.
                    nonTerminalIndex[name] = index = nonTerminalNames.Count;
                    nonTerminalNames.Add(name);
                }
                // Non-terminals are returned negated: "$accept" is -1 and "template" is -2. This
                // keeps them apart from the token codes returned by the branches above.
                return -index;
            }

            // Maps a precedence-row name to its level. This includes UNARY, which is not a token
            // and is only looked up through %prec.
            var levels = new Dictionary<string, int>();
            // Maps a token code to its level and associativity. This is the form that LalrTables
            // receives.
            var precedence = new Dictionary<int, (int Level, Associativity Assoc)>();
            // Levels count from 1 in table order, lowest first, leaving 0 for rules without %prec.
            // For example, T_QUESTION and T_COLON get 1, OR_TYPE 2, MINUS_TYPE 9, UNARY 16, T_PIPE
            // 17 and T_DOT 18.
            for (int level = 1; level <= Precedence.Length; level++)
            {
                // All tokens in one row share that row's level and associativity. For example, all
                // eleven comparison tokens are at level 7, left-associative.
                foreach (var token in Precedence[level - 1].Tokens)
                {
                    // Each name appears in one row only, so no entry is overwritten here.
                    levels[token] = level;
                    // UNARY has no TwigTokens member, so it is skipped here; passing it to Symbol
                    // would make Enum.Parse throw. It stays available in levels for %prec.
                    if (token != "UNARY")
                    {
                        // This is where each precedence token receives its terminal code.
                        // MINUS_TYPE and PLUS_TYPE keep their binary level 9 here, and the unary
                        // rules raise their level through %prec instead.
                        precedence[Symbol(token)] = (level, Precedence[level - 1].Assoc);
                    }
                }
            }

            // The array is one longer than the production list so that rules[r] is production r,
            // matching the numbers in the comments and the DoAction cases. Index 0 stays null.
            rules = new Rule[Productions.Length + 1];
            // Productions are numbered from 1 upward in array order. Inserting or removing an
            // entry renumbers every later rule.
            for (int r = 1; r <= Productions.Length; r++)
            {
                // The string at index r - 1 is production r, because the loop starts at 1.
                var production = Productions[r - 1];
                // The first ':' separates the left side from the body. Symbol names contain no ':'
                // character, so the first one is always the separator.
                int colon = production.IndexOf(':');
                // Left sides are always lower case, so each becomes a negative non-terminal code,
                // registered here if it is new.
                var lhs = Symbol(production.Substring(0, colon));
                // Splitting on spaces with empty entries removed drops the space after the colon.
                // It turns an empty body such as "statements:" (rule 14) or "backup_variables:"
                // (rule 15) into zero symbols, which makes an empty rule.
                var body = production.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Collects the body symbol codes in order. The %prec marker and the level name
                // after it are not added.
                var rhs = new List<int>();
                // A value of 0 means the production has no %prec. Only rules 172 and 173 set it
                // here.
                int prec = 0;
                for (int i = 0; i < body.Length; i++)
                {
                    // %prec is not a symbol. It names the level whose precedence this rule should
                    // have.
                    if (body[i] == "%prec")
                    {
                        // The pre-increment consumes the level name after %prec, so that name is
                        // never passed to Symbol. An unknown level name throws
                        // KeyNotFoundException. For example, rule 172, "MINUS_TYPE expr %prec
                        // UNARY", gives rhs [MINUS_TYPE code, code of expr] and prec 16.
                        prec = levels[body[++i]];
                    }
                    else
                    {
                        // Each symbol is coded through Symbol. A non-terminal seen for the first
                        // time in a body, such as "statement" in rule 3, is registered here.
                        rhs.Add(Symbol(body[i]));
                    }
                }
                // The rule keeps the left-side code, the body codes and the %prec level (0 if
                // none) for LalrTables.
                rules[r] = new Rule(lhs, rhs.ToArray(), prec);
            }

            // Taken after every production is read, so the array holds all non-terminals. The name
            // of code c is nonTerminals[-c].
            nonTerminals = nonTerminalNames.ToArray();
            // LalrTables receives the numbered rules, the token precedences and the error token
            // code, and only its states are kept. Any exception thrown while building them
            // surfaces as TypeInitializationException on every use of the type.
            states = new LalrTables(rules, precedence, ErrorTokenCode).States;
        }

        /// <summary>Code of the error token of the grammar.</summary>
        private const int ErrorTokenCode = 257;
    }
}
