using System;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Facts about the syntax: token texts, arguments of calls, extents of elements.
    /// Partial, so other parts of the syntax layer may add their members in files of their own.
    /// </summary>
    public static partial class SyntaxFacts
    {
        /// <summary>
        /// Text of a token that always has the same text (keywords, operators, punctuation);
        /// <c>null</c> for tokens with a variable text (names, literals, whitespace).
        /// </summary>
        public static string GetTokenText(Tokens token)
        {
            switch (token)
            {
                case Tokens.T_EXIT: return "exit";
                case Tokens.T_PLUS_EQUAL: return "+=";
                case Tokens.T_MINUS_EQUAL: return "-=";
                case Tokens.T_MUL_EQUAL: return "*=";
                case Tokens.T_DIV_EQUAL: return "/=";
                case Tokens.T_CONCAT_EQUAL: return ".=";
                case Tokens.T_MOD_EQUAL: return "%=";
                case Tokens.T_AND_EQUAL: return "&=";
                case Tokens.T_OR_EQUAL: return "|=";
                case Tokens.T_XOR_EQUAL: return "^=";
                case Tokens.T_SL_EQUAL: return "<<=";
                case Tokens.T_SR_EQUAL: return ">>=";
                case Tokens.T_POW_EQUAL: return "**=";
                case Tokens.T_COALESCEEQUAL: return "??=";
                case Tokens.T_COALESCE: return "??";
                case Tokens.T_BOOLEAN_OR: return "||";
                case Tokens.T_BOOLEAN_AND: return "&&";
                case Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG:
                case Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG: return "&";
                case Tokens.T_IS_EQUAL: return "==";
                case Tokens.T_IS_NOT_EQUAL: return "!=";
                case Tokens.T_IS_IDENTICAL: return "===";
                case Tokens.T_IS_NOT_IDENTICAL: return "!==";
                case Tokens.T_SPACESHIP: return "<=>";
                case Tokens.T_IS_SMALLER_OR_EQUAL: return "<=";
                case Tokens.T_IS_GREATER_OR_EQUAL: return ">=";
                case Tokens.T_SL: return "<<";
                case Tokens.T_SR: return ">>";
                case Tokens.T_INC: return "++";
                case Tokens.T_DEC: return "--";
                case Tokens.T_INT_CAST: return "(int)";
                case Tokens.T_DOUBLE_CAST: return "(float)";
                case Tokens.T_STRING_CAST: return "(string)";
                case Tokens.T_ARRAY_CAST: return "(array)";
                case Tokens.T_OBJECT_CAST: return "(object)";
                case Tokens.T_BOOL_CAST: return "(bool)";
                case Tokens.T_UNSET_CAST: return "(unset)";
                case Tokens.T_POW: return "**";
                case Tokens.T_YIELD_FROM: return "yield from";
                case Tokens.T_PRIVATE_SET: return "private(set)";
                case Tokens.T_PROTECTED_SET: return "protected(set)";
                case Tokens.T_PUBLIC_SET: return "public(set)";
                case Tokens.T_HALT_COMPILER: return "__halt_compiler";
                case Tokens.T_OBJECT_OPERATOR: return "->";
                case Tokens.T_NULLSAFE_OBJECT_OPERATOR: return "?->";
                case Tokens.T_DOUBLE_ARROW: return "=>";
                case Tokens.T_OPEN_TAG: return "<?php";
                case Tokens.T_OPEN_TAG_WITH_ECHO: return "<?=";
                case Tokens.T_CLOSE_TAG: return "?>";
                case Tokens.T_DOLLAR_OPEN_CURLY_BRACES: return "${";
                case Tokens.T_CURLY_OPEN: return "{";
                case Tokens.T_DOUBLE_COLON: return "::";
                case Tokens.T_NS_SEPARATOR: return "\\";
                case Tokens.T_ELLIPSIS: return "...";
                case Tokens.T_ATTRIBUTE: return "#[";
                case Tokens.T_NULL: return "null";
                case Tokens.T_TRUE: return "true";
                case Tokens.T_FALSE: return "false";
                case Tokens.T_GET: return "get";
                case Tokens.T_SET: return "set";
            }

            var t = (int)token;
            if (t > 0 && t < 128)
            {
                // one-character tokens are their character
                return ((char)t).ToString();
            }

            return Lexer.GetKeywordText(token);
        }

        /// <summary>
        /// The argument given by name <paramref name="name"/> (<c>name: value</c>), else the positional
        /// argument at <paramref name="index"/>; <c>null</c> when there is none.
        /// </summary>
        public static Expression GetParamExpr(this ActualParam[] parameters, int index, string name = null)
        {
            if (parameters == null)
            {
                return null;
            }

            if (name != null)
            {
                foreach (var p in parameters)
                {
                    if (p.Name.HasValue && p.Name.Value.Name.Value == name)
                    {
                        return p.Expression;
                    }
                }
            }

            // named arguments come after the positional ones and never take a position
            return index >= 0 && index < parameters.Length && !parameters[index].IsNamedArgument
                ? parameters[index].Expression
                : null;
        }

        /// <summary>
        /// The argument given by name <paramref name="name"/>, else the positional argument at <paramref name="index"/>.
        /// </summary>
        public static Expression GetParamExpr(this CallSignature signature, int index, string name = null) => signature.Parameters.GetParamExpr(index, name);

        /// <summary>
        /// The whole extent of an element: its span together with its attributes and, for a member
        /// access, the object it is accessed on.
        /// </summary>
        public static Span EntireSpan(this ILangElement element)
        {
            if (element == null)
            {
                return Span.Invalid;
            }

            var span = element.Span;

            var attrs = element.GetAttributes();
            for (int i = 0; i < attrs.Count; i++)
            {
                span = Span.Combine(span, attrs[i].Span);
            }

            if (element is VarLikeConstructUse varlike && varlike.IsMemberOf != null)
            {
                span = Span.Combine(span, varlike.IsMemberOf.EntireSpan());
            }
            else if (element is NamespaceDecl ns && ns.Body != null)
            {
                span = Span.Combine(span, ns.Body.Span);
            }

            return span;
        }
    }

    partial class Lexer
    {
        /// <summary>The text of a keyword token, <c>null</c> for other tokens.</summary>
        internal static string GetKeywordText(Tokens token)
        {
            foreach (var pair in s_keywords)
            {
                if (pair.Value.Token == token)
                {
                    return pair.Key.ToLowerInvariant();
                }
            }

            return null;
        }
    }
}
