/*
 * Extension helpers over the PHP syntax tree. GetText widens an element's span leftward through
 * its chain of member, item and static-field accesses, then reads that source from the token
 * buffer. The other helpers test node shapes: single-expression statements, plain assignments,
 * equality comparisons, else branches and array items without keys. There are also parameter
 * lookups that return an index or -1, and a containing-type lookup. None of them keeps state
 * between calls.
 */
using System;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.Helpers
{
    internal static partial class AstUtils
    {
        public static string GetText(this TokensBuffer buffer, ILangElement element)
        {
            Contract.ThrowIfNull(buffer);
            Contract.ThrowIfNull(element);

            var span = element.Span;

            // extend the span to the left to include full expression
            for (var p = element; p != null;)
            {
                // The checks run in this order, so a node matching more than one pattern follows
                // the first match.
                if (p is VarLikeConstructUse staticp && staticp.IsMemberOf != null)
                {
                    span = Span.FromBounds(staticp.IsMemberOf.Span.Start, span.End);
                    p = staticp.IsMemberOf;
                    continue;
                }

                if (p is ItemUse itemuse && itemuse.Array != null)
                {
                    span = Span.FromBounds(itemuse.Array.Span.Start, span.End);
                    p = itemuse.Array;
                    continue;
                }

                if (p is StaticFieldUse fielduse && fielduse.TargetType != null)
                {
                    span = Span.FromBounds(fielduse.TargetType.Span.Start, span.End);
                    p = fielduse.TargetType;
                    continue;
                }

                // expression text can cover "$p->Foo[something]->" or "Foo::$Bar[]" OR "AbcExpression"
                break;
            }

            return buffer.GetText(span);
        }

        /// <summary>
        /// The same as the overload above with the receiver swapped, so it can be called on the
        /// element.
        /// </summary>
        public static string GetText(this ILangElement element, TokensBuffer buffer) => buffer.GetText(element);

        /// <summary>
        /// Span of the branch's keyword and parenthesized condition, <c>if (...)</c>.
        /// </summary>
        public static Span HeaderSpan(this ConditionalStmt cond)
            => Span.FromBounds(cond.Span.Start, cond.ParenthesesSpan.IsValid ? cond.ParenthesesSpan.End : cond.Span.Start);

        /// <summary>
        /// The returned index counts every formal parameter, including ones that are not
        /// constructor properties. The result is -1 when fn is null, the name is empty, the
        /// function is not a constructor or no promoted parameter has that name.
        /// </summary>
        public static int IndexOfConstructorProperty(this Syntax.Ast.INamedFunctionDeclaration fn, VariableName pname)
        {
            if (fn != null && !string.IsNullOrEmpty(pname.Value))
            {
                if (fn.Name.Name.IsConstructName)
                {
                    var ps = fn.Signature.FormalParams;
                    if (ps != null)
                    {
                        for (int i = 0; i < ps.Length; i++)
                        {
                            var p = ps[i];
                            if (p != null && p.IsConstructorProperty)
                            {
                                if (p.Name.Name.Equals(pname))
                                {
                                    return i;
                                }
                            }
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Checks whether given statement is an expression statement only, or block with its index 0 being an expression.
        /// </summary>
        public static IExpression IsSingleExpression(this IStatement stmt)
        {
            if (stmt is IExpressionStatement exprstmt)
            {
                return exprstmt.Expression;
            }

            // The recursion unwraps nested single-statement blocks, so "{ { $x = 1; } }" yields
            // "$x = 1". An empty block, or a block with two or more statements, yields null.
            if (stmt is BlockStmt bstmt && bstmt.Statements.Length == 1)
            {
                return IsSingleExpression(bstmt.Statements[0]);
            }

            return null;
        }

        /// <summary>
        /// Checks if given expression is an assignment, and returns left-hand expression and right-hand expression.
        /// </summary>
        public static bool IsAssignment(this IExpression expr, out IExpression lvalue, out IExpression rvalue)
        {
            // Only Operation AssignValue qualifies, so other assignment operations return false
            // even when they implement IAssignmentEx.
            if (expr.Operation == Operations.AssignValue && expr is IAssignmentEx ex)
            {
                lvalue = ex.Target;
                rvalue = ex.RValue;
                return true;
            }

            lvalue = rvalue = null;
            return false;
        }

        public static bool IsEqualityComparison(this IExpression expr, out IExpression lvalue, out IExpression rvalue)
        {
            // Only == and === match; true requires both operands to be present.
            if (expr != null && expr is IBinaryExpression ex && (ex.Operation == Operations.Equal || ex.Operation == Operations.Identical))
            {
                lvalue = ex.Left;
                rvalue = ex.Right;
                return lvalue != null && rvalue != null;
            }

            lvalue = rvalue = null;
            return false;
        }

        /// <summary>
        /// Matches on the name only and returns the first hit. Null entries are skipped, and a null
        /// array gives -1.
        /// </summary>
        public static int FindIndexOfParameter(this FormalParam[] ps, VariableName pname)
        {
            if (ps != null)
            {
                for (int i = 0; i < ps.Length; i++)
                {
                    var p = ps[i];
                    if (p != null)
                    {
                        if (p.Name.Name.Equals(pname))
                        {
                            return i;
                        }
                    }
                }
            }

            return -1;
        }

        public static bool HasElseBranch(this IfStmt @if, out ConditionalStmt @else)
        {
            // The entry taken as the else branch is the first condition whose Condition and Else
            // are both null.
            foreach (var c in @if.Conditions)
            {
                if (c.Else == null && c.Condition == null)
                {
                    @else = c;
                    return true;
                }
            }

            @else = null;
            return false;
        }

        /// <summary>
        /// An empty span has nothing to reject, so it returns true.
        /// </summary>
        public static bool IsAllWithoutIndex(this ReadOnlySpan<ArrayItem> items)
        {
            foreach (var x in items)
            {
                if (x.Index != null)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// The type declaration containing <paramref name="node"/> (a doc block: the type it is in), or null.
        /// </summary>
        public static TypeDecl GetContainingType(this ILangElement node)
        {
            // A LangElement answers from its stored ContainingType. Any other element searches
            // upward with LookupContainingElement, and a null node yields null.
            if (node is LangElement element)
            {
                return element.ContainingType;
            }

            return node?.LookupContainingElement<TypeDecl>();
        }
    }
}
