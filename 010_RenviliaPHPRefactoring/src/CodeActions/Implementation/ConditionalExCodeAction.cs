/*
 * Offers rewrites of a PHP ternary into shorter operator forms. Resolve first narrows the
 * condition to the value being tested. If the false branch is null and the true branch is a method
 * call or property read on that value, it proposes the nullsafe `?->` form. Independently, it
 * proposes `?:` when the condition equals the true branch, and `??` when the condition is a
 * one-variable isset of the true branch. Each proposal replaces the whole ternary span, with text
 * read from the buffer when applied.
 */
using System.Collections.Generic;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    internal class ConditionalExCodeAction : CodeActionProvider<ConditionalEx>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, ConditionalEx expr, Span range)
        {
            // lvalue starts as the full condition and is narrowed below to the value actually
            // tested against null.
            var lvalue = expr.CondExpr;

            if (expr.FalseExpr.IsNullConstant())
            {
                // x != null ? x->fncall() : null  =>  x?->fncall()
                if (lvalue is BinaryEx bin && (bin.Operation == Operations.NotEqual || bin.Operation == Operations.NotIdentical))
                {
                    if (bin.RightExpr.IsNullConstant())
                    {
                        // Only the right operand is checked for null, so `$x !== null` narrows to
                        // `$x` while `null !== $x` leaves the comparison itself, which then fails
                        // the IsSame checks.
                        lvalue = bin.LeftExpr;
                    }
                }
                else if (lvalue is IssetEx issetEx && issetEx.VarList.Count == 1)
                {
                    // isset with several variables leaves lvalue as the isset node, so no nullsafe
                    // action can match.
                    lvalue = issetEx.VarList[0];
                }

                var truex_expr = expr.TrueExpr;

                if (truex_expr is DirectFcnCall fncall && fncall.IsMemberOf != null && lvalue.IsSame(fncall.IsMemberOf))
                {
                    // The check passes unless the version test returns exactly false.
                    if (project.IsPhp80OrGreater() != false)
                    {
                        // nullsafe operator is new in PHP 8.0
                        var fncall_span = Span.FromBounds(fncall.NameSpan.Start, fncall.Span.End);

                        result.Add(new SimpleCodeAction("Simplify with ?->", KnownCodeActions.SimplifyWithNullSafe, expr.Span,
                            (buffer) => AstUtils.GetText(buffer, fncall.IsMemberOf) + "?->" + buffer.GetText(fncall_span)));
                    }
                }
                else if (truex_expr is DirectVarUse field && field.IsMemberOf != null && lvalue.IsSame(field.IsMemberOf))
                {
                    if (project.IsPhp80OrGreater() != false)
                    {
                        // nullsafe operator is new in PHP 8.0
                        result.Add(new SimpleCodeAction("Simplify with ?->", KnownCodeActions.SimplifyWithNullSafe, expr.Span,
                            (buffer) => AstUtils.GetText(buffer, field.IsMemberOf) + "?->" + buffer.GetText(field.NameSpan)));
                    }
                }
            }

            // x ?: y
            lvalue = expr.CondExpr;
            // lvalue was reset to the whole condition, so `$a ? $a : $b` becomes `$a ?: $b`.
            if (lvalue.IsSame(expr.TrueExpr))
            {
                result.Add(new SimpleCodeAction("Simplify with ?:", KnownCodeActions.SimplifyWithShortTernaryOperator, expr.Span, (buffer) => AstUtils.GetText(buffer, lvalue) + " ?: " + AstUtils.GetText(buffer, expr.FalseExpr)));
            }

            // x ?? y
            if (lvalue is IssetEx isset && isset.VarList.Count == 1)
            {
                lvalue = isset.VarList[0];
                // `isset($x) ? $x : $y` becomes `$x ?? $y`, offered unless the PHP 7.0 version
                // test returns exactly false.
                if (lvalue.IsSame(expr.TrueExpr) && project.IsPhpVersionOrHigher(7, 0) != false)
                {
                    result.Add(new SimpleCodeAction("Simplify with ??", KnownCodeActions.SimplifyWithNullCoalescingOperator, expr.Span, (buffer) => AstUtils.GetText(buffer, lvalue) + " ?? " + AstUtils.GetText(buffer, expr.FalseExpr)));
                }
            }
        }
    }
}
