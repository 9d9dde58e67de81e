/*
 * Extension helpers that classify tokens and query the formatter's tree context. The token
 * predicates test a Tokens value, sometimes together with its text or its AST node. The context
 * queries look up an enclosing node through ITreeContext and return its span through an out
 * parameter. When no node is found they give Span.Invalid and false. All members are static, so
 * nothing here keeps state between calls.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System.Linq;

namespace Renvilia.PHP.Formatter
{
    internal static class TokenExtensions
    {
        //Identify token to use "else if" on the same line as "}" otherwise use a new "if"
        public static bool IsIfElseChain(this LangElement stmt, Tokens token, bool startLine)
        {
            // True for an `if` token that is not at line start, where the statement is an IfStmt
            // nested directly in another IfStmt, as in `} else if (...)`.
            return !startLine  && token == Tokens.T_IF && stmt is IfStmt && stmt.ContainingElement is IfStmt;
        }

        public static bool IsWhitespace(this Tokens token) 
        {
            return token == Tokens.T_WHITESPACE;
        }

        public static bool IsComment(this Tokens token) 
        {
            return token == Tokens.T_COMMENT || token == Tokens.T_DOC_COMMENT;
        }

        /// <summary>
        /// Only a plain name (T_STRING) under a TypeRef counts; reserved type names such as those
        /// under ReservedTypeRef are excluded.
        /// </summary>
        public static bool IsType(this Tokens tokens, AstNode context)
        {
            return tokens == Tokens.T_STRING && (context is TypeRef) && !(context is ReservedTypeRef);
        }

        /// <summary>
        /// Nesting depth is the number of DummyInsideBlockStmt nodes in the scope. For example,
        /// code inside two nested blocks gives 2, and top-level code gives 0.
        /// </summary>
        public static int ContextLevel(this ITreeContext context)
        {
            return context.Scope.Count(n => n is DummyInsideBlockStmt);
        }

        /// <summary>
        /// True only inside a closure or an arrow function, with position set to that
        /// function's span.
        /// </summary>
        public static bool IsInLambda(this ITreeContext context, out Span position)
        {
            var lam = context.Get<LambdaFunctionExpr>();
            if (lam != null)
            {
                // A lambda whose span is invalid still yields false, even though it was found.
                return (position = lam.Span).IsValid;
            }
            else
            {
                return (position = Span.Invalid).IsValid;
            }
        }

        /// <summary>
        /// True only when the enclosing NewEx creates an anonymous class; an ordinary `new Foo()`
        /// gives false with Span.Invalid.
        /// </summary>
        public static bool IsInAnonymousType(this ITreeContext context, out Span position)
        {
            var newEx = context.Get<NewEx>();
            if (newEx?.ClassNameRef is AnonymousTypeRef)
            {
                return (position = newEx.Span).IsValid;
            }
            else
            {
                return (position = Span.Invalid).IsValid;
            }
        }

        /// <summary>
        /// The generic form of the lookups: it finds the T given by context.Get&lt;T&gt;() and
        /// reports its span.
        /// </summary>
        public static bool IsInStmt<T>(this ITreeContext context, out Span position) where T : LangElement
        {
            position = context.Get<T>()?.Span ?? Span.Invalid;
            return position.IsValid;
        }

        public static bool IsInFor(this ITreeContext context, out Span position)
        {
            // Only a Statement that is itself a ForStmt counts; any other statement kind gives
            // Span.Invalid.
            position = (context.Get<Statement>() as ForStmt)?.Span ?? Span.Invalid;
            return position.IsValid;
        }

        //Identify if newline should be added. Only allow adding if new line wasn't added already
        public static bool IsEndLine(this Tokens token, string text)
        {
            // Because && binds tighter than ||, T_END always returns true whatever the text.
            // Otherwise the text must end in `\n`, or everything after its last `\n` must be
            // blank. For example, `"  \n   "` gives true, since the remainder `"\n   "` is
            // whitespace, while `"x\n y"` gives false.
            return (token.IsWhitespace() || token.IsComment() || token == Tokens.T_END_HEREDOC || token == Tokens.T_CONSTANT_ENCAPSED_STRING) && (text.EndsWith("\n") || text.Contains('\n') && string.IsNullOrWhiteSpace(text.Substring(text.LastIndexOf('\n')))) || token == Tokens.END;
        }
        /// <summary>
        /// Decides by exact token kind. Besides reserved words, the list also counts the cast
        /// operators, `match` and `fn` as keywords; anything not listed returns false.
        /// </summary>
        public static bool IsKeyword(this Tokens token)
        {
            switch (token)
            {
                case Tokens.T_ABSTRACT:
                case Tokens.T_AS:
                case Tokens.T_BREAK:
                case Tokens.T_CALLABLE:
                case Tokens.T_CASE:
                case Tokens.T_CATCH:
                case Tokens.T_CLASS:
                case Tokens.T_CLONE:
                case Tokens.T_CONST:
                case Tokens.T_CONTINUE:
                case Tokens.T_DECLARE:
                case Tokens.T_DEFAULT:
                case Tokens.T_DO:
                case Tokens.T_ECHO:
                case Tokens.T_ENDDECLARE:
                case Tokens.T_ENDFOR:
                case Tokens.T_ENDFOREACH:
                case Tokens.T_ENDIF:
                case Tokens.T_ENDSWITCH:
                case Tokens.T_ENDWHILE:
                case Tokens.T_EXTENDS:
                case Tokens.T_FINAL:
                case Tokens.T_FINALLY:
                case Tokens.T_FOR:
                case Tokens.T_FOREACH:
                case Tokens.T_FUNCTION:
                case Tokens.T_GLOBAL:
                case Tokens.T_GOTO:
                case Tokens.T_IF:
                case Tokens.T_IMPLEMENTS:
                case Tokens.T_INSTANCEOF:
                case Tokens.T_INSTEADOF:
                case Tokens.T_INTERFACE:
                case Tokens.T_ISSET:
                case Tokens.T_LIST:
                case Tokens.T_LOGICAL_AND:
                case Tokens.T_LOGICAL_OR:
                case Tokens.T_LOGICAL_XOR:
                case Tokens.T_NAMESPACE:
                case Tokens.T_NEW:
                case Tokens.T_PRINT:
                case Tokens.T_PRIVATE:
                case Tokens.T_PUBLIC:
                case Tokens.T_PROTECTED:
                case Tokens.T_READONLY:
                case Tokens.T_REQUIRE:
                case Tokens.T_REQUIRE_ONCE:
                case Tokens.T_RETURN:
                case Tokens.T_STATIC:
                case Tokens.T_SWITCH:
                case Tokens.T_THROW:
                case Tokens.T_TRAIT:
                case Tokens.T_TRY:
                case Tokens.T_UNSET:
                case Tokens.T_USE:
                case Tokens.T_VAR:
                case Tokens.T_WHILE:
                case Tokens.T_WITH:
                case Tokens.T_YIELD:
                case Tokens.T_INC:
                case Tokens.T_INT_CAST:
                case Tokens.T_DOUBLE_CAST:
                case Tokens.T_STRING_CAST:
                case Tokens.T_ARRAY_CAST:
                case Tokens.T_OBJECT_CAST:
                case Tokens.T_BOOL_CAST:
                case Tokens.T_UNSET_CAST:
                case Tokens.T_MATCH:
                case Tokens.T_FN:
                    return true;
                default:
                    return false;
            }
        }
    }
}
