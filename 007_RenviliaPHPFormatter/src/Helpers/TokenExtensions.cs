/*
 * Extension-method predicates the formatter uses to classify PHP tokens and syntax-tree nodes.
 * Token predicates compare a Tokens value against fixed sets. Node predicates test the node itself
 * and then only its direct ContainingElement, handing the matching declaration back through an out
 * parameter. IsEndLine and IsCommentDirective also read the token or comment text. Every method is
 * static and reads only its arguments, so they need no setup and can be called in any order.
 */
using System;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter.Helpers
{
    internal static class TokenExtensions
    {
        /// <summary>
        /// True only for a BlockStmt whose opening token is a colon, as in PHP's alternative block
        /// syntax; a brace-delimited block gives false.
        /// </summary>
        public static bool IsColonBlock(this ILangElement element)
            => element is BlockStmt { OpeningToken: Tokens.T_COLON };

        /// <summary>
        /// All four conditions must hold: the token is else, it does not start a line, the
        /// statement is an IfStmt, and that IfStmt's direct parent is also an IfStmt.
        /// </summary>
        public static bool IsIfElseChain(this LangElement stmt, Tokens token, bool startLine)
            => !startLine && token == Tokens.T_ELSE && stmt is IfStmt && stmt.ContainingElement is IfStmt;

        public static bool IsControlflowStatement(this LangElement stmt)
            => stmt is IfStmt or ForeachStmt or WhileStmt or ForStmt or SwitchStmt;

        /// <summary>
        /// Checks the node, then its direct parent, and nothing higher, so a node two levels inside
        /// a function gives false. A null stmt fails both type tests and returns false with func
        /// set to null.
        /// </summary>
        public static bool IsFunctionOrMethod(this LangElement stmt, out ILangElement? func)
        {
            if (stmt is FunctionDecl or MethodDecl)
            {
                func = stmt;
                return true;
            }

            if (stmt is LangElement l && l.ContainingElement is FunctionDecl or MethodDecl)
            {
                func = l.ContainingElement;
                return true;
            }

            func = null;
            return false;
        }

        /// <summary>
        /// Same two-step lookup as IsFunctionOrMethod, but for ConstDeclList. Because the parameter
        /// is IAstNode, a node that is not a LangElement skips the parent check and gives false.
        /// </summary>
        public static bool IsClassConstant(this IAstNode node, out ConstDeclList? property)
        {
            if (node is ConstDeclList decl)
            {
                property = decl;
                return true;
            }

            if (node is LangElement l && l.ContainingElement is ConstDeclList decl2)
            {
                property = decl2;
                return true;
            }

            property = null;
            return false;
        }

        /// <summary>
        /// Two-step lookup for EnumCaseDecl: the node itself, then its direct parent only.
        /// </summary>
        public static bool IsEnumCase(this IAstNode node, out EnumCaseDecl? enumCase)
        {
            if (node is EnumCaseDecl decl)
            {
                enumCase = decl;
                return true;
            }

            if (node is LangElement l && l.ContainingElement is EnumCaseDecl decl2)
            {
                enumCase = decl2;
                return true;
            }

            enumCase = null;
            return false;
        }

        /// <summary>
        /// Two-step lookup for FieldDeclList: the node itself, then its direct parent only.
        /// </summary>
        public static bool IsProperty(this IAstNode node, out FieldDeclList? property)
        {
            if (node is FieldDeclList decl)
            {
                property = decl;
                return true;
            }

            if (node is LangElement l && l.ContainingElement is FieldDeclList decl2)
            {
                property = decl2;
                return true;
            }

            property = null;
            return false;
        }

        /// <summary>
        /// Two-step lookup for TypeDecl; unlike the node-level helpers above, it returns the match
        /// as ILangElement rather than the concrete type.
        /// </summary>
        public static bool IsTypeDecl(this LangElement stmt, out ILangElement? type)
        {
            if (stmt is TypeDecl)
            {
                type = stmt;
                return true;
            }

            if (stmt is LangElement l && l.ContainingElement is TypeDecl)
            {
                type = l.ContainingElement;
                return true;
            }

            type = null;
            return false;
        }

        /// <summary>
        /// Only a NamespaceDecl that is the node itself or its direct parent counts; a node deeper
        /// inside the namespace body gives false.
        /// </summary>
        public static bool IsNamespaceDecl(this LangElement stmt, out ILangElement? type)
        {
            if (stmt is NamespaceDecl)
            {
                type = stmt;
                return true;
            }

            if (stmt is LangElement l && l.ContainingElement is NamespaceDecl)
            {
                type = l.ContainingElement;
                return true;
            }

            type = null;
            return false;
        }

        public static bool IsWhitespace(this Tokens token)
            => token == Tokens.T_WHITESPACE;

        /// <summary>
        /// Plain comments and doc comments are both accepted.
        /// </summary>
        public static bool IsComment(this Tokens token)
            => token == Tokens.T_COMMENT || token == Tokens.T_DOC_COMMENT;

        /// <summary>
        /// A T_STRING counts as a type name only when its context node is a TypeRef; the same token
        /// elsewhere gives false.
        /// </summary>
        public static bool IsType(this Tokens tokens, IAstNode context)
            => tokens == Tokens.T_STRING && context is TypeRef;

        /// <summary>
        /// Accepts both open-tag forms, the plain one and the echoing one.
        /// </summary>
        public static bool IsOpenTag(this Tokens token)
            => token == Tokens.T_OPEN_TAG || token == Tokens.T_OPEN_TAG_WITH_ECHO;

        /// <summary>
        /// T_EOF always ends a line. Open and close tags, comments and whitespace end a line only
        /// when their text does, and every other token gives false.
        /// </summary>
        public static bool IsEndLine(this Tokens token, string text)
        {
            return token switch
            {
                Tokens.T_EOF => true,
                Tokens.T_OPEN_TAG or Tokens.T_CLOSE_TAG or Tokens.T_COMMENT
                    or Tokens.T_DOC_COMMENT or Tokens.T_WHITESPACE => IsLineEnding(text),
                _ => false
            };

            static bool IsLineEnding(string text)
            {
                var span = text.AsSpan();
                // The text ends a line when something after its last newline is whitespace only.
                // For example, "  \n    " has its last newline at index 2 and the rest is four
                // spaces, so the result is true. "// x\n" leaves an empty rest, which also counts
                // as whitespace. Text with no newline gives index -1 and false.
                var index = span.LastIndexOf('\n');

                return index >= 0 && span.Slice(index + 1).IsWhiteSpace();
            }
        }

        /// <summary>
        /// Covers the open and close tokens of all three bracket kinds. IsLeftParenthesis and
        /// IsRightParenthesis split this same set in two, so any token accepted here satisfies
        /// exactly one of them.
        /// </summary>
        public static bool IsParenthesis(this Tokens token)
            => token is Tokens.T_OPEN_BRACE or Tokens.T_CLOSE_BRACE or Tokens.T_OPEN_BRACKET or Tokens.T_CLOSE_BRACKET
                      or Tokens.T_OPEN_CURLY_BRACE or Tokens.T_CLOSE_CURLY_BRACE;

        public static bool IsLeftParenthesis(this Tokens token)
            => token is Tokens.T_OPEN_BRACE or Tokens.T_OPEN_BRACKET or Tokens.T_OPEN_CURLY_BRACE;

        public static bool IsRightParenthesis(this Tokens token)
            => token is Tokens.T_CLOSE_BRACE or Tokens.T_CLOSE_BRACKET or Tokens.T_CLOSE_CURLY_BRACE;

        /// <summary>
        /// A subset of IsParenthesis: only the curly open and close tokens.
        /// </summary>
        public static bool IsCurlyBrace(this Tokens token)
        {
            if (token == Tokens.T_OPEN_CURLY_BRACE || token == Tokens.T_CLOSE_CURLY_BRACE)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if token is a ':' or ';' or a '::' indicating the ending of a statement
        /// </summary>
        public static bool IsDelimiter(this Tokens token)
        {
            // T_COLON also opens alternative-syntax blocks (see IsColonBlock), so a true result
            // does not by itself prove a statement ended.
            if (token is Tokens.T_COLON            // :
                         or Tokens.T_SEMI
                         or Tokens.T_DOUBLE_COLON) // ::
            {
                return true;
            }

            return false;
        }

        public static bool IsKeyword(this Tokens token)
        {
            // The set mixes statement keywords, their alternative-syntax end forms, visibility and
            // class modifiers, declaration keywords, and the word operators. Any token not listed,
            // including plain T_STRING identifiers, returns false.
            if (token is Tokens.T_FUNCTION
                       or Tokens.T_TRY
                       or Tokens.T_THROW
                       or Tokens.T_STATIC
                       or Tokens.T_BREAK
                       or Tokens.T_ECHO
                       or Tokens.T_CONTINUE
                       or Tokens.T_DO
                       or Tokens.T_GLOBAL
                       or Tokens.T_SWITCH
                       or Tokens.T_ENDSWITCH
                       or Tokens.T_CASE
                       or Tokens.T_DEFAULT
                       or Tokens.T_FOR
                       or Tokens.T_ENDFOR
                       or Tokens.T_FOREACH
                       or Tokens.T_ENDFOREACH
                       or Tokens.T_WHILE
                       or Tokens.T_ENDWHILE
                       or Tokens.T_IF
                       or Tokens.T_ELSEIF
                       or Tokens.T_ELSE
                       or Tokens.T_ENDIF
                       or Tokens.T_DECLARE
                       or Tokens.T_ENDDECLARE
                       or Tokens.T_AS
                       or Tokens.T_LIST
                       or Tokens.T_NEW
                       or Tokens.T_ARRAY
                       or Tokens.T_READONLY
                       or Tokens.T_INCLUDE_ONCE
                       or Tokens.T_INCLUDE
                       or Tokens.T_REQUIRE_ONCE
                       or Tokens.T_REQUIRE       // include statements
                       or Tokens.T_LOGICAL_OR
                       or Tokens.T_LOGICAL_XOR
                       or Tokens.T_LOGICAL_AND
                       or Tokens.T_YIELD
                       or Tokens.T_YIELD_FROM
                       or Tokens.T_RETURN
                       or Tokens.T_USE
                       or Tokens.T_INSTEADOF
                       or Tokens.T_GOTO
                       or Tokens.T_CATCH
                       or Tokens.T_FINALLY
                       or Tokens.T_VAR
                       or Tokens.T_UNSET
                       or Tokens.T_PUBLIC
                       or Tokens.T_PROTECTED
                       or Tokens.T_PRIVATE
                       or Tokens.T_FINAL
                       or Tokens.T_ABSTRACT
                       or Tokens.T_MATCH
                       or Tokens.T_CALLABLE
                       or Tokens.T_ENUM
                       or Tokens.T_CLASS
                       or Tokens.T_EXTENDS
                       or Tokens.T_IMPLEMENTS
                       or Tokens.T_INSTANCEOF
                       or Tokens.T_INTERFACE
                       or Tokens.T_TRAIT
                       or Tokens.T_EMPTY
                       or Tokens.T_EVAL
                       or Tokens.T_EXIT
                       or Tokens.T_PRINT
                       or Tokens.T_CLONE
                       or Tokens.T_ISSET
                       or Tokens.T_HALT_COMPILER
                       or Tokens.T_NAMESPACE
                       or Tokens.T_CONST
                       or Tokens.T_FN)
            {
                return true;
            }

            return false;
        }

        public static bool IsEndControlStatement(this Tokens token)
        {
            // T_ELSEIF sits in this set next to the end-keywords, while T_ELSE does not.
            if (token is Tokens.T_ENDDECLARE
                       or Tokens.T_ENDFOREACH
                       or Tokens.T_ENDIF
                       or Tokens.T_ELSEIF
                       or Tokens.T_ENDSWITCH
                       or Tokens.T_ENDWHILE
                       or Tokens.T_ENDFOR)
            {
                return true;
            }

            return false;
        }

        public static bool IsCommentDirective(this ReadOnlySpan<char> comment, string directive)
        {
            // Only the first case-insensitive match is examined; a later occurrence is never
            // tried.
            var index = comment.IndexOf(directive.AsSpan(), StringComparison.OrdinalIgnoreCase);

            if (index >= 0)
            {
                for (var i = 0; i < index; i++)
                {
                    var c = comment[i];
                    if (c != '/' && c != '#' && c != ' ' && c != '\t')
                    {
                        return false;
                    }
                }

                // The character right after the match must not be a letter or digit, so "//
                // skipped" is rejected while "// skip" (match reaching the end) and "// skip-this"
                // are accepted.
                var next = index + directive.Length;
                if (next < comment.Length && char.IsLetterOrDigit(comment[next]))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public static bool IsCompoundEqual(this Tokens token)
        {
            // Assignment operators that combine an operation with '=', including the
            // null-coalescing form; plain '=' is not listed and falls through to false.
            switch (token)
            {
                case Tokens.T_COALESCEEQUAL:
                case Tokens.T_AND_EQUAL:
                case Tokens.T_CONCAT_EQUAL:
                case Tokens.T_DIV_EQUAL:
                case Tokens.T_MINUS_EQUAL:
                case Tokens.T_MOD_EQUAL:
                case Tokens.T_MUL_EQUAL:
                case Tokens.T_OR_EQUAL:
                case Tokens.T_PLUS_EQUAL:
                case Tokens.T_POW_EQUAL:
                case Tokens.T_SL_EQUAL:
                case Tokens.T_SR_EQUAL:
                case Tokens.T_XOR_EQUAL: return true;
            }

            return false;
        }

        /// <summary>
        /// Whether the token is the <c>&amp;</c> operator (reference or bitwise and).
        /// </summary>
        public static bool IsAmpersand(this Tokens token)
            => token == Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG || token == Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG;

        /// <summary>
        /// Whether the token is a type cast, e.g. <c>(int)</c>.
        /// </summary>
        public static bool IsCast(this Tokens token)
        {
            // The listed cast tokens share one return true; every other token reaches the false
            // below.
            switch (token)
            {
                case Tokens.T_INT_CAST:
                case Tokens.T_DOUBLE_CAST:
                case Tokens.T_STRING_CAST:
                case Tokens.T_ARRAY_CAST:
                case Tokens.T_OBJECT_CAST:
                case Tokens.T_BOOL_CAST:
                case Tokens.T_UNSET_CAST: return true;
            }

            return false;
        }
    }
}
