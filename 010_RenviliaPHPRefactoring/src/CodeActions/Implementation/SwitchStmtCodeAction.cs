/*
 * Offers "Convert switch to match" for a switch in which every case ends either in a return or in
 * an assignment to the same variable, when the project targets PHP 8.0 or later.
 * CodeActionsHelper.IsSimpleSwitch fills a pooled list with one entry per case: the case
 * expression, or null for default, plus its return or assignment expression. The action's lambda
 * later rebuilds the text from the buffer as "return match (...) {...};" or "$x = match (...)
 * {...};", and the action is given the switch's span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    internal class SwitchStmtCodeAction : CodeActionProvider<SwitchStmt>
    {
        public override void Resolve(IList<ICodeAction> actions, IProjectContainer project, SwitchStmt expr, Span range)
        {
            var switchitems = expr.SwitchItems;
            if (switchitems.Length == 0)
            {
                // A switch with no cases offers nothing.
                return;
            }

            // r returns to the pool when o is disposed at the end of Resolve.
            using var o = ListPool<CodeActionsHelper.SwitchItem>.Scoped(out var r);

            /*
             * Resolve possibilities for conversion
             */
            if (CodeActionsHelper.IsSimpleSwitch(expr, r) == false)
            {
                return;
            }
            if (project.Environment.IsPhpVersionOrHigher(8, 0) == false)
            {
                return;
            }

            if (CodeActionsHelper.AllIsReturn(r))
            {
                // return match (expr) {
                //   ... => ...,
                //   ... => ...,
                // };
                var copy = r.ToArray();
                // The lambda runs after Resolve has returned and r is back in the pool, which is
                // why it reads the array copy made just above.
                actions.Add(new SimpleCodeAction("Convert switch to match", KnownCodeActions.SwitchToMatch, expr.Span, buffer =>
                {
                    // The switch line's indentation is used for the closing brace, and each arm
                    // gets two more spaces.
                    string indent = CodeActionsHelper.IndentStringAt(buffer, expr.Span.Start);
                    var sb = StringBuilderPool.Allocate();
                    // The first line is not indented, because the new text starts at
                    // expr.Span.Start, after the existing indentation.
                    sb.Append("return match ");
                    sb.Append('(');
                    sb.Append(AstUtils.GetText(buffer, expr.SwitchValue));
                    sb.Append(')');
                    sb.Append(" {");
                    sb.AppendLine();

                    foreach (var item in copy)
                    {
                        sb.Append(indent);
                        sb.Append("  ");
                        // A null case expression is the default case. For example, "case 1: return
                        // 'a';" becomes "  1 => 'a',".
                        sb.Append(item.caseExpr != null ? AstUtils.GetText(buffer, item.caseExpr) : "default");
                        sb.Append(" => ");
                        sb.Append(AstUtils.GetText(buffer, item.returnExpr));
                        sb.Append(',');
                        sb.AppendLine();
                    }

                    sb.Append(indent);
                    sb.Append('}');
                    sb.Append(';');

                    return StringBuilderPool.GetStringAndFree(sb);
                }));
            }
            else if (CodeActionsHelper.AllIsAssignmentToSameVariable(r, out var lvalue))
            {
                // $x = match (expr) {
                //   ... => ...,
                //   ... => ...,
                // };

                var copy = r.ToArray();
                actions.Add(new SimpleCodeAction("Convert switch to match", KnownCodeActions.SwitchToMatch, expr.Span, buffer =>
                {
                    string indent = CodeActionsHelper.IndentStringAt(buffer, expr.Span.Start);
                    var sb = StringBuilderPool.Allocate();
                    sb.Append(AstUtils.GetText(buffer, lvalue));
                    sb.Append(" = match ");
                    sb.Append('(');
                    sb.Append(AstUtils.GetText(buffer, expr.SwitchValue));
                    sb.Append(')');
                    sb.Append(" {");
                    sb.AppendLine();

                    foreach (var item in copy)
                    {
                        sb.Append(indent);
                        sb.Append("  ");
                        sb.Append(item.caseExpr != null ? AstUtils.GetText(buffer, item.caseExpr) : "default");
                        sb.Append(" => ");
                        // Each arm takes the right-hand side of its case's assignment. For
                        // example, "case 2: $x = 'b';" becomes "  2 => 'b',".
                        sb.Append(AstUtils.GetText(buffer, item.assignmentExpr.RValue));
                        sb.Append(',');
                        sb.AppendLine();
                    }

                    sb.Append(indent);
                    sb.Append('}');
                    sb.Append(';');

                    return StringBuilderPool.GetStringAndFree(sb);
                }));
            }
        }
    }
}
