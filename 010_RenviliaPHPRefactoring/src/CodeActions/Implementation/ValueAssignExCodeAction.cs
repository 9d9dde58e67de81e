/*
 * For an assignment like "$x = $x op y", where op is a shift, +, -, *, /, %, **, concatenation or
 * ??, and the left operand IsSame as the target, offers the compound form "$x op= y". When op is +
 * or - and the right operand is the integer 1, it also offers an increment or decrement.
 */
using System.Collections.Generic;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    internal class ValueAssignExCodeAction : CodeActionProvider<ValueAssignEx>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, ValueAssignEx expr, Span range)
        {
            string op_string;

            // Only a binary right-hand side can be simplified.
            if (expr.RValue is BinaryEx rvalue)
            {
                var op = rvalue.Operation;
                if (op is 
                    Operations.ShiftLeft or Operations.ShiftRight or
                    Operations.Add or Operations.Sub or 
                    Operations.Mul or
                    Operations.Div or Operations.Mod or
                    Operations.Pow or
                    Operations.Concat or
                    Operations.Coalesce)
                {
                    // The target must match the left operand, so "$x = 1 + $x" gets no action.
                    if (expr.LValue.IsSame(rvalue.LeftExpr))
                    {
                        // The operator's token text, for example "??", which gives "??=" and
                        // "Simplify with ??=".
                        op_string = SyntaxFacts.GetTokenText(rvalue.Token);
                        if (rvalue.Operation == Operations.Add || rvalue.Operation == Operations.Sub)
                        {
                            if (rvalue.RightExpr.IsInteger(out var lval) &&
                                lval == 1)
                            {
                                // The postfix form is used where the assignment's value is
                                // discarded: as an expression statement, or in a for loop's action
                                // list. Elsewhere the prefix form keeps the new value, so "$y =
                                // ($x = $x + 1)" becomes "$y = (++$x)".
                                bool inc = expr.ContainingElement is IExpressionStatement ||
                                           (expr.ContainingElement is ForStmt s &&
                                            s.ActionExList != null &&
                                            s.ActionExList.IndexOf(expr) >= 0);

                                result.Add(new SimpleCodeAction(
                                    "Simplify with " + op_string + op_string,
                                    KnownCodeActions.SimplifyWithIncDec,
                                    expr.Span,
                                    inc ?
                                        (buffer => AstUtils.GetText(buffer, expr.LValue) + op_string + op_string) :
                                        (buffer => op_string + op_string + AstUtils.GetText(buffer, expr.LValue))
                                ));
                            }
                        }

                        // Offered whenever the operator and target match, including alongside
                        // ++/--. For example, "$s = $s . 'a'" becomes "$s .= 'a'".
                        result.Add(new SimpleCodeAction(
                            "Simplify with " + op_string + "=",
                            KnownCodeActions.SimplifyWithCompoundAssign,
                            expr.Span,
                            buffer => AstUtils.GetText(buffer, expr.LValue) + " " + op_string + "= " + AstUtils.GetText(buffer, rvalue.RightExpr)
                        ));
                    }
                }
            }
        }
    }
}
