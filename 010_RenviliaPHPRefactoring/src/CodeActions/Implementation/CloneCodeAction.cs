/*
 * Offers to rewrite "$x = clone $y;" followed by property assignments on $x into a single
 * "clone($y, [...])" call. It is offered when the project targets PHP 8.5 or higher, or when the
 * version is not determined. After the clone statement, the code collects consecutive "$x->prop =
 * value;" statements, skipping empty statements and stopping at the first other statement.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.CodeGenerator;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation;

class CloneCodeAction : CodeActionProvider<UnaryEx>
{
    /// <summary>
    /// Matches only a plain "=" whose target is a direct property of the same expression as the
    /// clone's assignee. For "$copy-&gt;name = $v;" with assignee $copy, it outputs name and $v.
    /// </summary>
    static bool IsAssignment(IStatement statement, IExpression assignee, out VariableName member, out IExpression value)
    {
        if (statement is IExpressionStatement exprst &&
            exprst.Expression is IAssignmentEx assign &&
            assign.Operation == Operations.AssignValue &&
            assign.Target is DirectVarUse left &&
            left.IsMemberOf.IsSame(assignee))
        {
            (member, value) = (left.VarName, assign.RValue);
            return true;
        }

        member = default;
        value = null;
        return false;
    }

    public override void Resolve(IList<ICodeAction> actions, IProjectContainer declaringModule, UnaryEx element, Span span)
    {
        // The "!= false" comparison lets an undetermined PHP version pass as well.
        if (element.ContainingElement is IAssignmentEx { Operation: Operations.AssignValue } assignment_clone &&
            assignment_clone.ContainingElement is IExpressionStatement stmt &&
            stmt.ContainingElement is IBlockStatement block &&
            SemanticUtils.IsPhpVersionOrHigher(declaringModule, 8, 5) != false)
        {
            // continue with all assignments 
            var statements = block.Statements;
            var at = statements.IndexOf((Statement)stmt);
            if (at >= 0)
            {
                // Tracks the last collected assignment, so trailing empty statements after it are
                // left in place.
                var to = at + 1;
                var props = new List<(string, IExpression)>();
                for (int s = at + 1; s < statements.Count; s++)
                {
                    var sstmt = statements[s];
                    if (IsAssignment(sstmt, assignment_clone.Target, out VariableName member, out var value))
                    {
                        props.Add((member.Value, value));
                        to = s;
                    }
                    else if (sstmt is EmptyStmt)
                    {
                        // ignore
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }

                if (props.Count != 0)
                {
                    actions.Add(new SimpleCompoundCodeAction("`clone` can be replaced with `clone with`", KnownCodeActions.ReplaceWithCloneWith, element.Span, (buffer) =>
                    {
                        // Property names become single-quoted string keys, and values are copied
                        // verbatim from the buffer. For example, "$c->a = 1;" yields "'a' => 1".
                        var args = string.Join(", ", props.Select(p => StringGenerator.EscapeAsSingleQuotedString(p.Item1) + " => " + buffer.GetText(p.Item2)));

                        Expression cloned = element.Expr;
                        // Strips one layer of parentheses, so "clone ($obj)" becomes "clone($obj,
                        // [...])" rather than keeping the extra parentheses.
                        if (cloned is EncapsedExpression.ParenthesisExpression parens)
                            cloned = parens.Expression;

                        // One edit rewrites the clone expression. The other deletes from the end
                        // of the clone statement through the last collected assignment, removing
                        // any empty statements in between.
                        return new[]
                        {
                            new TextReplacement
                            {
                                Span = element.Span,
                                NewText = $"clone({buffer.GetText(cloned)}, [{args}])",
                            },


                            new TextReplacement
                            {
                                Span = Span.FromBounds(stmt.Span.End, statements[to].Span.End),
                                NewText = string.Empty,
                            },
                        };
                    }));
                }
            }
        }
    }
}
