using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Graph;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.Syntax.Query;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    /// <summary>
    /// Offers two rewrites of an if statement: a two-branch assignment into a conditional
    /// expression, and an if/elseif chain into a switch.
    /// </summary>
    class IfStmtCodeAction : CodeActionProvider<IfStmt>
    {
        public override void Resolve(IList<ICodeAction> result, global::PHP.VisualStudio.Language.Nodes.Project.IProjectContainer project, IfStmt expr, Span range)
        {
            // Matches exactly one if and one plain else with no further branches, where each
            // branch is a single assignment to the same target.
            if (expr.Conditions[0] is { Else: { Else: null, Condition: null } elseStmt, Condition: not null } conditionals &&
                // refuse to convert if the condition is too long
                conditionals.Condition.Span.Length < 128 &&
                // and both statements shall have a single assingment
                conditionals.Statement.IsSingleExpression() is { } ifTrueExpression &&
                elseStmt.Statement.IsSingleExpression() is { } ifFalseExpression &&
                ifTrueExpression.IsAssignment(out var ifTrueTarget, out var ifTrueValue) &&
                ifFalseExpression.IsAssignment(out var ifFalseTarget, out var ifFalseValue) && ifTrueTarget.IsSame(ifFalseTarget))
            {
                result.Add(new SimpleCodeAction("Replace with ?:", KnownCodeActions.ReplaceWithConditionalExpression, expr.Span, (buffer) =>
                {
                    var text = conditionals.Condition.GetText(buffer);
                    // Drops the condition's own parentheses so the output gets one pair, not two.
                    if (conditionals.Condition is EncapsedExpression enc && enc.OpenToken == Tokens.T_LPAREN) text = enc.Expression.GetText(buffer);

                    return $"{ifTrueTarget.GetText(buffer)} = ({text}) ? {ifTrueValue.GetText(buffer)} : {ifFalseValue.GetText(buffer)};";
                }));
            }

            if (expr.Conditions[0].Else != null && expr.Conditions[0].Condition != null && expr.Conditions[0].HeaderSpan().IntersectsWith(range))
            {
                // Skipped when this if is the statement of the last branch of an outer if, so the
                // outer chain is the one offered for conversion.
                if (!(expr.ContainingElement is IfStmt outerIf && outerIf.Conditions.Last().Statement == expr))
                {
                    if (CodeActionsHelper.CanBeConvertedToSwitch(expr, out var controlvar))
                    {
                        result.Add(new SimpleCodeAction("Convert to switch", KnownCodeActions.ReplaceWithSwitch, expr.Span, (buffer) =>
                        {
                            return ConvertIfToSwitch(expr, controlvar, buffer);
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the switch text; every condition must be an equality comparison whose right side
        /// becomes the case label, or this throws.
        /// </summary>
        static string ConvertIfToSwitch(IfStmt/*!*/expr, IExpression/*!*/controlvar, TokensBuffer/*!*/buffer)
        {
            var code = StringBuilderPool.Allocate();

            var indentstr = CodeActionsHelper.IndentStringAt(buffer, expr.Span.Start);
            var indentcase = indentstr + "    ";
            var indentbody = indentcase + "    ";

            code.AppendLine("switch (" + buffer.GetText(controlvar.Span) + ") {");

            foreach (var cond in expr.FlatternConditions())
            {
                if (cond.Condition != null)
                {
                    IExpression left, right;
                    if (!cond.Condition.IsEqualityComparison(out left, out right))
                        throw new InvalidOperationException(string.Format("Unsupported construct {0}", cond.Condition));

                    code.Append(indentcase);
                    code.AppendLine("case " + buffer.GetText(right.Span) + ":");
                }
                else
                {
                    code.Append(indentcase);
                    code.AppendLine("default:");
                }

                // A case gets a trailing break unless the control-flow check proves its body never
                // reaches its end.
                bool breaks = true;

                // body:
                var body = cond.Statement;
                var blockbody = body as BlockStmt;
                // An empty block body emits only the label and, when reached, a break.
                if (blockbody == null || blockbody.Statements.Length != 0)
                {
                    var bodyspan = (body != null) ? body.Span : Span.Invalid;

                    if (blockbody != null)
                    {
                        if (blockbody.Statements.Length == 0)
                        {
                            // spanless block
                            bodyspan = Span.Invalid;
                        }
                        else
                        {
                            // non-empty block:
                            bodyspan = Span.FromBounds(blockbody.Statements[0].Span.Start, blockbody.Statements.Last().Span.End);
                        }
                    }

                    if (bodyspan.IsValid && !bodyspan.IsEmpty)
                    {
                        // Break levels are raised before reachability is checked, since the body
                        // will sit one switch deeper.
                        var body_text = AddBreakLevel(buffer.GetText(bodyspan));

                        breaks = WouldHaveReachableBreak(body_text);

                        code.Append(indentbody); // it would be better if we could reindent the body
                        code.AppendLine(body_text);
                    }
                }

                if (breaks)
                {
                    code.Append(indentbody); // it would be better if we could reindent the body
                    code.AppendLine("break;");
                }
            }

            code.Append(indentstr);
            code.Append('}');

            return code.GetStringAndFree();
        }

        /// <summary>
        /// Parses the body alone and shifts every break or continue that would leave it by one level, because
        /// the new switch adds a level.
        /// </summary>
        private static string AddBreakLevel(string code)
        {
            // handle nested syntaxes like:
            // if (...) {
            //    switch (...) {
            //       case "a": break;
            //       case "b": continue; <- incorrect behavior after conversion

            return AddBreakLevel(code, CodeSourceUnit.ParseCode(code, "_", initialState: Lexer.LexicalStates.ST_IN_SCRIPTING).Ast);
        }

        /// <summary>
        /// Resolves any nested jump statements that would require modification of break/continue level.
        /// </summary>
        private static string AddBreakLevel(string code, GlobalCode ast)
        {
            if (ast == null) return code;

            List<(Span, string)> list = new();

            // Break and continue statements are adjusted.
            var breaks = ast.ElementsInScope<JumpStmt>().Where(x => x.Type == JumpStmt.Types.Break || x.Type == JumpStmt.Types.Continue);
            foreach (var b in breaks)
            {
                var loops = 0;
                // Counts the enclosing loops and switches inside the body; a break whose level
                // exceeds this count leaves the body.
                for (var parent = b.ContainingElement; parent != null; parent = parent.ContainingElement)
                {
                    if (parent is ForStmt || parent is ForeachStmt || parent is WhileStmt || parent is SwitchStmt)
                    {
                        loops++;
                    }
                }

                // A bare break counts as level 1; a break with a non-literal level gives null and
                // is handled separately.
                int? level =
                    b.Expression == null ? 1 :
                    b.Expression is LongIntLiteral intLiteral ? (int)intLiteral.Value :
                    null;

                if (level != null)
                {
                    if (level.Value > loops)
                    {
                        if (b.Expression != null)
                        {
                            // A literal level is replaced in place, so break 2 becomes break 3.
                            list.Add((b.Expression.Span, (level.Value + 1).ToString()));
                        }
                        else
                        {
                            // Inserts before the last character, the semicolon, so break; becomes
                            // break 2;.
                            list.Add((new Span(b.Span.End - 1, 0), $" {level + 1}"));
                        }
                    }
                }
                else
                {
                    // A computed level gets + 1 appended and a marker comment, because its value
                    // cannot be known here.
                    list.Add((new Span(b.Span.End - 1, 0), $" + 1"));
                    list.Add((new Span(b.Span.End, 0), " // TODO: LEVEL\n"));
                }
            }

            if (list.Count != 0)
            {
                StringBuilder result = StringBuilderPool.Allocate();
                result.Append(code);

                // going backwards:
                list.Sort((a, b) => b.Item1.Start - a.Item1.Start);
                foreach (var item in list)
                {
                    result.Remove(item.Item1.Start, item.Item1.Length).Insert(item.Item1.Start, item.Item2);
                }

                return result.GetStringAndFree();
            }
            else
            {
                return code;
            }
        }

        /// <summary>
        /// Determines if given code would have some break of continue statement outside.
        /// i.e. <c>do {if...} while(true)</c> would NOT have. And <c>switch() {case x: break;}</c> would have. 
        /// </summary>
        /// <param name="code"></param>
        /// <returns><c>False</c> iff code would have no break / continue statements.</returns>
        private static bool WouldHaveReachableBreak(string code)
        {
            var ast = CodeSourceUnit.ParseCode(code, "_", initialState: Lexer.LexicalStates.ST_IN_SCRIPTING).Ast;

            return WouldHaveReachableBreak(ast?.Statements);
        }

        /// <summary>
        /// Determines if given code would have some break of continue statement outside.
        /// i.e. <c>do {if...} while(true)</c> would NOT have. And <c>switch() {case x: break;}</c> would have. 
        /// </summary>
        /// <param name="statements"></param>
        /// <returns><c>False</c> iff code would have no break / continue statements.</returns>
        static bool WouldHaveReachableBreak(Statement[] statements)
        {
            // Appends a synthetic break and checks whether control flow can reach it, meaning
            // whether execution can fall off the end of the body.
            if (statements != null && statements.Length > 0)
            {
                // add `break`
                var synth = new JumpStmt(Span.Invalid, JumpStmt.Types.Break, null);
                statements = ArrayUtils.Concat(statements, synth);

                return new ControlFlowGraph(statements).IsReachable(synth);
            }
            else
            {
                // there is no code to break
                return true;
            }
        }
    }
}
