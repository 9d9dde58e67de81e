/*
 * Offers to turn a concatenation of literals, plain variables, one-level property reads and
 * int-indexed array items into one double-quoted interpolated string. TryResolveConcatCodeAction
 * offers it only when every operand is interpolable and no enclosing expression is, so only the
 * outermost such concatenation gets it. When invoked, AsStringInterpolation flattens nested
 * binary, ConcatEx, encapsed and parenthesized parts into one operand list.
 * AppendAsStringInterpolation then writes the operands in order between quotes. Kinds it cannot
 * render throw NotImplementedException, aliased here as RethrowException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.CodeGenerator;
using EncapsedExpression = Renvilia.PHP.Syntax.Ast.EncapsedExpression;
using System.Globalization;
using RethrowException = System.NotImplementedException;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    class BinaryEx_Concat_CodeAction : CodeActionProvider<BinaryEx>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, BinaryEx expr, Span range)
        {
            if (TryResolveConcatCodeAction(expr, out var convertaction))
            {
                result.Add(convertaction);
            }
        }

        /// <summary>
        /// Returns false and a null action whenever the expression does not qualify.
        /// </summary>
        static bool TryResolveConcatCodeAction(BinaryEx expr, out ICodeAction action)
        {
            action = null;

            // ". ." etc.
            if (expr.Operation != Operations.Concat)
            {
                return false;
            }

            // (expr . expr) or ("$..")
            if (IsInterpolableExpr(expr) == false)
            {
                return false;
            }

            // Not within interpolated string or expression
            for (var parent_node = expr.ContainingElement; parent_node is IExpression parent_expr; parent_node = parent_node.ContainingElement)
            {
                // "... $ ..." or
                // ("" . "")
                if (IsInterpolableExpr(parent_expr))
                {
                    // Walks up ContainingElement while parents are expressions. An interpolable
                    // ancestor means the outer expression is the one that gets the action.
                    return false;
                }
            }

            action = new SimpleCodeAction("Convert to string interpolation", KnownCodeActions.ToStringInterpolation, expr.Span, (tokens) =>
            {
                return AsStringInterpolation(expr, tokens);
            });

            return true;
        }

        /// <summary>
        /// Recursively decides whether an expression could appear inside a double-quoted string.
        /// </summary>
        static bool IsInterpolableExpr(IExpression expr)
        {
            // 3 or "dd"
            if (expr is ILiteral) return true;

            // A binary qualifies only as a concatenation whose two sides both qualify.
            if (expr is IBinaryExpression binary)
            {
                // 1. . 2. .. 3
                return binary.Operation == Operations.Concat && IsInterpolableExpr(binary.Left) && IsInterpolableExpr(binary.Right);
            }

            // dVar$
            if (expr is DirectVarUse dvar)
            {
                // Property access is allowed one level deep: $a->b qualifies, $a->b->c does not.
                if (dvar.IsMemberOf != null)
                {
                    // detects only singular level of member-access $->foo
                    return dvar.IsMemberOf is DirectVarUse { IsMemberOf: null };
                }

                // dVar
                return true;
            }

            // ar[2]
            if (expr is ItemUse item)
            {
                // can only accept literals
                return item.Index is LongIntLiteral && item.IsMemberOf == null
                    && item.Array is DirectVarUse { IsMemberOf: null };
            }

            // Because concatex is statically a ConcatEx, this call binds to the ConcatEx overload
            // below rather than recursing into this method.
            if (expr is ConcatEx concatex)
            {
                // Flat processing is done at the function below
                return IsInterpolableExpr(concatex);
            }

            // (expr . expr)
            if (expr is EncapsedExpression.DoubleQuotedExpression { Expression: ConcatEx subconcat })
            {
                // Also binds to the ConcatEx overload through the static type of subconcat.
                return IsInterpolableExpr(subconcat);
            }

            // ("" . "")
            if (expr is EncapsedExpression.ParenthesisExpression parexpr)
            {
                return IsInterpolableExpr(parexpr.Expression);
            }

            // ++ etc
            return false;
        }

        /// <summary>
        /// Every operand must qualify; an empty operand list yields true.
        /// </summary>
        static bool IsInterpolableExpr(ConcatEx expr)
        {
            foreach (var item in expr.Expressions)
            {
                if (IsInterpolableExpr(item) == false)
                {
                    // . "" . tostring() . ""
                    return false;
                }
            }

            return true;
        }

        static string AsStringInterpolation(IBinaryExpression concat, TokensBuffer tokens)
        {
            using var _ = ListPool<IExpression>.Scoped(out var list);

            // For example, $a . " is " . 3 flattens to [$a, " is ", 3].
            FlatternConcat(list, concat);

            var sb = StringBuilderPool.Allocate();

            // "
            sb.Append('\"');

            // Rendering starts at the first operand, and each step recurses to the next.
            AppendAsStringInterpolation(sb, list, from: 0, tokens);

            // "
            sb.Append('\"');

            return StringBuilderPool.GetStringAndFree(sb);
        }

        /// <summary>
        /// Any IBinaryExpression is split here without checking its operation. The check in
        /// IsInterpolableExpr already admitted only concatenations.
        /// </summary>
        static void FlatternConcat(List<IExpression> list, IExpression expr)
        {
            if (expr is IBinaryExpression concat)
            {
                FlatternConcat(list, concat.Left);
                FlatternConcat(list, concat.Right);
                return;
            }

            if (expr is ConcatEx flatconcat)
            {
                foreach (var iexpr in flatconcat.Expressions)
                {
                    FlatternConcat(list, iexpr);
                }

                return;
            }

            // Only encapsed parts opened by '{', '"' or a heredoc end are unwrapped; other kinds
            // fall through to the parenthesis check or stay leaves.
            if (expr is EncapsedExpression encsexpr)
            {
                // neutral encapsed:
                if (encsexpr.OpenToken == (Tokens)'{' || encsexpr.OpenToken == (Tokens)'"' || encsexpr.OpenToken == Tokens.T_END_HEREDOC)
                {
                    // ${ | }
                    FlatternConcat(list, encsexpr.Expression);
                    return;
                }
            }

            // ()
            if (expr is EncapsedExpression.ParenthesisExpression subexpr)
            {
                FlatternConcat(list, subexpr.Expression);
                return;
            }

            list.Add(expr);
        }

        /// <summary>
        /// Handles one operand per call and recurses for the rest, because a variable must know
        /// what text follows it.
        /// </summary>
        static void AppendAsStringInterpolation(StringBuilder sb, List<IExpression> exprs, int from, TokensBuffer tokens)
        {
            if (from >= exprs.Count)
            {
                return;
            }

            var expr = exprs[from];
            // Null entries add nothing and rendering moves on.
            if (expr != null)
            {
                // StringGenerator handles escaping of the literal's value for a double-quoted
                // string.
                if (expr is StringLiteral stringEx)
                {
                    // encpased
                    StringGenerator.AppendAsPhpDoubleQuotedString(sb, stringEx.Value);
                }
                else if (expr is DirectVarUse varuse)
                {
                    // The tail is rendered first, then the variable text is inserted at curlen,
                    // once its first following character is known.
                    var curlen = sb.Length;
                    AppendAsStringInterpolation(sb, exprs, from + 1, tokens);

                    // '\0' stands for nothing following. With no identifier-like character after
                    // it, the short form is used, e.g. $a . " x" gives "$a x".
                    var last = curlen < sb.Length ? sb[curlen] : '\0';
                    // If the following text starts with an identifier character, bracket, "->" or "?->", braces
                    // are needed, e.g. $a . "b" gives "{$a}b" rather than "$ab".
                    bool isIdentifier = (last == '_' || char.IsLetterOrDigit(last) || last == '[' || last == '{'
                        || (last == '-' && curlen + 1 < sb.Length && sb[curlen + 1] == '>')
                        || (last == '?' && curlen + 2 < sb.Length && sb[curlen + 1] == '-' && sb[curlen + 2] == '>'));

                    if (varuse.IsMemberOf != null)
                    {
                        // Only the $obj->prop form is rendered, and it is always braced.
                        if (varuse.IsMemberOf is DirectVarUse { IsMemberOf: null } isdvar)
                        {
                            // "{$var->len}"
                            sb.Insert(curlen, "{$" + isdvar.VarName.Value + "->" + varuse.VarName.Value + "}");
                            // Returns directly because the tail has already been rendered above.
                            return;
                        }
                        else
                        {
                            // (Expr)
                            throw new RethrowException("(" + varuse.IsMemberOf.GetType().Name + ")->");
                        }
                    }
                    else
                    {
                        sb.Insert(curlen, isIdentifier ? "{$" + varuse.VarName.Value + "}" : "$" + varuse.VarName.Value);
                        return;
                    }
                }
                else if (expr is ItemUse item)
                {
                    // only the literals:
                    if (item.Index is ILiteral && item.IsMemberOf == null && item.Array is DirectVarUse { IsMemberOf: null } arr)
                    {
                        // Written without braces; a string index is written unquoted, e.g.
                        // $arr['k'] gives "$arr[k]", PHP's simple-interpolation form for string
                        // keys.
                        sb.Append('$');
                        sb.Append(arr.VarName.Value);
                        sb.Append('[');
                        switch (item.Index)
                        {
                            case LongIntLiteral idxlong:
                                sb.Append(idxlong.Value);
                                break;

                            case StringLiteral idxstr:
                                sb.Append(idxstr.Value);
                                break;

                            default:
                                throw new RethrowException("[" + item.Index.GetType().Name + "]");
                        }

                        sb.Append(']');
                    }
                    else
                    {
                        throw new RethrowException("[]");
                    }
                }
                else if (expr is ILiteral literal)
                {
                    switch (literal)
                    {
                        // Matches PHP's string conversion of booleans: true becomes "1" and false
                        // becomes empty.
                        case BoolLiteral blit:
                            // Boolean true: 1
                            sb.Append(blit.Value ? "1" : "");
                            break;

                        case LongIntLiteral lngi:
                        {
                            // Invariant culture keeps locale-specific separators out of the
                            // generated code.
                            sb.Append(lngi.Value.ToString("G", CultureInfo.InvariantCulture));
                            break;
                        }
                        case DoubleLiteral dblil:
                        {
                            sb.Append(dblil.Value.ToString("G", CultureInfo.InvariantCulture));
                            break;
                        }
                        case NullLiteral nulli:
                            // Zero bytes.
                            break;

                        default:
                            throw new RethrowException(literal.GetType().Name);
                    }
                }
                else
                {
                    // Any operand kind not handled above throws, so the edit is not produced.
                    throw new RethrowException(expr.GetType().Name);
                }
            }

            // Operands other than variables are appended in place, then the rest of the list
            // follows.
            AppendAsStringInterpolation(sb, exprs, from + 1, tokens);
        }
    }
}
