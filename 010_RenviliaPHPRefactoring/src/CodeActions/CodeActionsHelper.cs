/*
 * Static helpers used by the code actions. They re-indent code text, check whether a switch
 * statement or an if/else-if chain has a shape that a rewrite can handle, check whether a call
 * passes a function's own parameters straight through, decide whether array_merge arguments can
 * become a spread operator, and find and offer constructor property promotion. The switch helpers
 * run in sequence: IsSimpleSwitch fills a list of SwitchItem values, and AllIsReturn or
 * AllIsAssignmentToSameVariable then tests that list. TryFindSingleAssignmentThatCanbePromoted
 * locates a `$this->name = $name` assignment of the kind whose statement
 * ConstructorPropertyPromotion removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Text;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.Text;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    /// <summary>
    /// Helper class providing reusable functions for code actions.
    /// </summary>
    public static class CodeActionsHelper
    {
        /// <summary>
        /// Adjust the indent of given code.
        /// </summary>
        public static string AdjustIndent(string code, string indentation)
        {
            // Null or empty input yields an empty string.
            if (string.IsNullOrEmpty(code)) return string.Empty;

            // The first pass finds the shortest leading whitespace among non-blank lines, leaving
            // out the first non-blank line because that line is re-indented alone. Lengths are
            // compared by character count, so a tab counts the same as one space.
            var minSpaceInfo = ReadOnlySpan<char>.Empty;
            var nonblankindex = 0;
            foreach (var line in code.AsSpan().SplitLines())
            {
                if (!line.IsWhiteSpace())
                {
                    if (nonblankindex != 0)
                    {
                        var lineSpaceInfo = line.GetWhitespaceSpan();
                        // A count of 1 means this is the second non-blank line, which sets the
                        // starting minimum. Every later non-blank line can only lower it.
                        if (nonblankindex == 1 || lineSpaceInfo.Length < minSpaceInfo.Length)
                        {
                            minSpaceInfo = lineSpaceInfo;
                        }
                    }

                    nonblankindex++;
                }
            }

            var sb = DocComments.ObjectPool.StringBuilderPool.Allocate();
            nonblankindex = 0;
            // Example: "foo()\n        a;\n            b;" with indentation of four spaces gives a
            // minimum of 8. The output is "    foo()", "    a;" and "        b;", so relative
            // nesting is kept and the common indent is replaced.
            foreach (var line in code.AsSpan().SplitLines())
            {
                // A '\n' goes before every line that follows the first non-blank line, whatever
                // line breaks the input used. Blank lines before the first content line are
                // dropped. Blank lines after it become empty lines with their whitespace removed.
                if (nonblankindex != 0)
                {
                    sb.Append('\n');
                }

                if (!line.IsWhiteSpace())
                {
                    sb.Append(indentation);
                    if (nonblankindex != 0)
                    {
                        // Output the indent that was in original code over the indent that was at first line
                        var lineSpaceInfo = line.GetWhitespaceSpan();
                        // Only the whitespace beyond the shared minimum is kept. The first
                        // non-blank line skips this step and gets only indentation.
                        if (lineSpaceInfo.Length > minSpaceInfo.Length)
                        {
                            sb.Append(lineSpaceInfo.Slice(minSpaceInfo.Length).ToString());
                        }
                    }
                    sb.Append(line.TrimStart().ToString());
                    nonblankindex++;
                }
            }

            // Builds the string and returns the builder to the pool, so sb must not be used after
            // this.
            return DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(sb);
        }

        // Helper to check whether given switch return variable, or no value in every branch.
        public static bool IsSimpleSwitch(this SwitchStmt expr, List<SwitchItem> result)
        {
            // Each switch item must match one of the two shapes below, or the method returns
            // false. On false, result still holds the entries added for earlier items. A switch
            // with no items returns true with nothing added.
            foreach (var item in expr.SwitchItems)
            {
                var statements = item.Statements;
                // An empty case body, such as a case that falls through to the next one, makes the
                // switch not simple.
                if (statements == null || statements.Length == 0)
                {
                    return false;
                }
                // A default item has no case value, so its caseExpr stays null.
                Expression caseExpr = item is CaseItem case_ ? case_.CaseVal : null;

                // Unwraps bodies that are only nested blocks, such as `case 1: { { return $x; }
                // }`, before the shape checks.
                while (statements.Length == 1 && statements[0] is BlockStmt inner)
                {
                    statements = inner.Statements;
                }

                // First shape: the body is a single return statement. Its expression is stored as
                // returnExpr.
                if (statements.Length == 1 && statements[0] is JumpStmt jump && jump.Type == JumpStmt.Types.Return)
                {
                    result.Add(new SwitchItem() { caseExpr = caseExpr, returnExpr = jump.Expression });
                    continue;
                }

                // Second shape: exactly one assignment expression statement followed by break. The
                // assignment is stored so the target variable can be compared later.
                if (statements.Length == 2 && statements[0] is ExpressionStmt stmt
                    && stmt.Expression is IAssignmentEx assignment
                    && statements[1] is JumpStmt && ((JumpStmt)statements[1]).Type == JumpStmt.Types.Break)
                {
                    result.Add(new SwitchItem() { caseExpr = caseExpr, assignmentExpr = assignment });
                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// One entry per switch item. IsSimpleSwitch sets either returnExpr or assignmentExpr, and
        /// caseExpr is null for the default item.
        /// </summary>
        public struct SwitchItem
        {
            public IExpression caseExpr;
            public IExpression returnExpr;
            public IAssignmentEx assignmentExpr;
        }

        // Helper to check whether all branch have simple return
        public static bool AllIsReturn(this List<SwitchItem> list)
        {
            // A null or empty list counts as not all-return, so an empty switch is not treated as
            // convertible.
            if (list == null || list.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].returnExpr == null)
                {
                    return false;
                }
            }
            return true;
        }

        // Helper to check whether list of switch item are all assign into same variable
        public static bool AllIsAssignmentToSameVariable(this List<SwitchItem> list, out IExpression lvalue)
        {
            // lvalue takes the first item's assignment target, and each later target is compared
            // to it with IsSame. When the method returns false, lvalue may still hold that first
            // target.
            lvalue = null;
            if (list == null || list.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].assignmentExpr == null)
                {
                    return false;
                }
                var item = list[i].assignmentExpr.Target;
                if (lvalue == null)
                {
                    lvalue = item;
                    continue;
                }

                if (!lvalue.IsSame(item))
                {
                    return false;
                }
            }
            return true;
        }

        // Helper to get string for indent a position
        public static string IndentStringAt(TokensBuffer buffer, int position)
        {
            // Takes the text from the start of the line that contains position up to position.
            var line = TextUtils.GetLineFromPosition(buffer.Source, position);
            var linespan = TextUtils.GetLineSpan(buffer.Source, line);
            var code = buffer.Source.GetText(new Span(linespan.Start, position - linespan.Start));

            // replace non-white-space to actual space to keep indent only
            for (int i = 0; i < code.Length; i++)
            {
                // Each non-whitespace character becomes a space, so the result has the same width
                // as the column. Whitespace such as tabs is kept unchanged. Example: for "  $x =
                // foo(" with position right after "(", the result is 11 spaces.
                if (!char.IsWhiteSpace(code[i]))
                {
                    code = code.Substring(0, i) + " " + code.Substring(i + 1);
                }
            }
            return code;
        }

        public static bool CanBeConvertedToSwitch(IfStmt @if, out IExpression controlvar)
        {
            // controlvar becomes the first tested expression found. Every other equality test must
            // compare that same expression.
            controlvar = null;

            // if/else-if/.../else -> switch
            if (@if.Conditions[0].Else == null)
            {
                // A plain if with no else or else-if branch is not offered for conversion.
                return false;
            }

            foreach (var condition in @if.FlatternConditions())
            {
                // A null entry from FlatternConditions aborts the check.
                if (condition == null)
                {
                    return false;
                }

                // A condition without a test is a final else branch, so it is skipped. It would
                // become the default case.
                if (condition.Condition != null)
                {
                    // Every tested branch must be an equality comparison. Its first out value must
                    // match the earlier ones. Example: `if ($a == 1) … elseif ($a == 2) … else …`
                    // yields $a, while `elseif ($b == 2)` makes the chain fail.
                    if (AstUtils.IsEqualityComparison(condition.Condition, out var var, out _))
                    {
                        if (controlvar == null)
                        {
                            controlvar = var;
                        }
                        else if (!controlvar.IsSame(var))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // False also when the chain has no tested condition at all.
            return controlvar != null;
        }

        /// <summary>
        /// True when the call passes each formal parameter, in the same position, as the local
        /// variable of the same name. Example: inside `function f($a, $b)`, the call `g($a, $b)` is
        /// a forward call but `g($b, $a)` is not. The numbers of parameters and arguments must be
        /// equal.
        /// </summary>
        internal static bool IsForwardCall(Signature signature, CallSignature call)
        {
            var @params = call.Parameters;
            var formalparams = signature.FormalParams;

            if (formalparams.Length != @params.Length)
            {
                return false;
            }

            // A callable-conversion call such as `g(...)` passes no arguments, so it is not a
            // forward call.
            if (call.IsCallableConvert)
            {
                return false;
            }

            for (int i = 0; i < formalparams.Length; i++)
            {
                var item1 = formalparams[i];
                var item2 = @params[i];

                // For an unknown formal parameter, the matching argument slot must also be empty.
                if (item1 == null)
                {
                    // unknown parameters
                    if (item2.Expression != null) return false;
                    continue;
                }

                if (item2.Expression == null)
                {
                    return false;
                }

                // The argument must be exactly a use of the local variable named like the formal
                // parameter. Any other expression fails.
                if (!item2.Expression.IsLocalVarUse(item1.Name.Name.Value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Follows the Else chain to its final ConditionalStmt. Null input returns null.
        /// </summary>
        public static ConditionalStmt Last(this ConditionalStmt conditions)
        {
            ConditionalStmt condition = null;
            for (var item = conditions; item != null; item = item.Else)
            {
                condition = item;
            }
            return condition;
        }

        internal static bool CanConvertArrayMergeToSpreadOperator(IProject project, CallSignature array_merge_args)
        {
            if (array_merge_args.IsCallableConvert)
            {
                return false; // array_merge can't be packed inside spread operator
            }

            // Only a definite false falls through to the older-version checks below.
            if (project.IsPhp81OrGreater() != false)
            {
                // PHP 8.1.0 and newer support arrays with string keys when unpacked with spread operator
                return true;
            }

            // Only a definite false rejects here. A result other than false moves on to check the
            // arguments one by one.
            if (project.IsPhpVersionOrHigher(7, 4) == false)
            {
                // PHP versions lower than 7.4.0 doesn't support spread operator
                return false;
            }

            // Verify that unpacked arrays don't have array keys
            foreach (var arrayMergeArg in array_merge_args.Parameters ?? ActualParam.EmptyArray)
            {
                // Arguments that are already unpacked (`...$x`) and empty argument slots are
                // accepted as they are. Every other argument must be an array literal with no
                // keys. Example: `array_merge([1, 2], [3])` converts. `array_merge([1], ['k' =>
                // 2])` and `array_merge([1], $b)` do not.
                if (arrayMergeArg.IsUnpack == false && arrayMergeArg.Expression != null)
                {
                    if (arrayMergeArg.Expression is ArrayEx literalEx)
                    {
                        foreach (var item in literalEx.Items)
                        {
                            if (item.Index != null)
                            {
                                return false; // can't convert since there is an array item with associative key
                            }
                        }
                    }
                    else
                    {
                        return false; // can't convert array passed to array_merge as an unknown expression
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Finds the only top-level statement of the constructor body that is <c>$this->name = $name;</c>,
        /// so the property can be promoted to the constructor parameter <paramref name="name"/>.
        /// Fails when the property is assigned from <c>$name</c> more than once.
        /// </summary>
        public static bool TryFindSingleAssignmentThatCanbePromoted(MethodDecl ctor, VariableName name, out IAssignmentEx assignment)
        {
            assignment = null;

            if (ctor?.Body == null)
            {
                return false;
            }

            // Only top-level statements of the body are searched, so an assignment inside an if or
            // loop is not found.
            foreach (var stmt in ctor.Body.Statements)
            {
                // The assignment must be a ValueAssignEx. Its target must be a direct property
                // access on a bare `$this` with no further member chain, and its right side must
                // be the bare local variable. Both names must equal name.
                if (stmt is IExpressionStatement { Expression: IAssignmentEx assign } &&
                    assign is ValueAssignEx &&
                    assign.Target is DirectVarUse { IsMemberOf: DirectVarUse { IsMemberOf: null } self } field && self.VarName.IsThisVariableName &&
                    field.VarName == name &&
                    assign.RValue is DirectVarUse { IsMemberOf: null } value && value.VarName == name)
                {
                    if (assignment != null)
                    {
                        // assigned twice
                        assignment = null;
                        return false;
                    }

                    assignment = assign;
                }
            }

            // False when no matching statement exists.
            return assignment != null;
        }

        /// <summary>
        /// Offers moving the property declaration <paramref name="field"/> into the constructor parameter <paramref name="param"/>:
        /// the parameter gets the property modifiers (and its type when the parameter has none), the declaration and
        /// the <paramref name="assignment"/> statement are removed.
        /// </summary>
        public static void ConstructorPropertyPromotion(IList<ICodeAction> actions, FormalParam param, FieldDecl field, IAssignmentEx assignment)
        {
            // a property with a default value, or declared together with others, stays as it is
            if (field.Initializer != null || field.ContainingElement is not FieldDeclList list || list.Fields.Count != 1)
            {
                // The declaration list must hold exactly this one field, because the whole list is
                // removed below.
                return;
            }

            // The whole statement holding the assignment is removed, not only the assignment
            // expression. Without a containing statement, no action is offered.
            var stmt = assignment.LookupContainingElement<IStatement>();
            if (stmt == null)
            {
                return;
            }

            // The edits are built when the action is applied, using the token buffer at that time.
            actions.Add(new SimpleCompoundCodeAction("Promote to constructor property", KnownCodeActions.ConstructorPropertyPromotion, field.Span, tokens =>
            {
                // Example: if VisibilityString gives "private", the list is readonly and its type
                // is int, the text inserted before the parameter is "private readonly int ".
                var modifiers = list.Modifiers.VisibilityString() + (list.Modifiers.IsReadOnly() ? " readonly " : " ");
                // The property type is copied only when the parameter has no type, so an existing
                // parameter type is kept.
                if (param.TypeHint == null && list.Type != null)
                {
                    modifiers += tokens.GetText(list.Type) + " ";
                }

                // Three edits: delete the property declaration list, insert the modifiers at the
                // start of the parameter, and delete the assignment statement.
                return new[]
                {
                    TextReplacement.Remove(list.Span),
                    TextReplacement.Insert(modifiers, param.Span.Start),
                    TextReplacement.Remove(stmt.Span),
                };
            }));
        }
    }
}
