/*
 * Offers rewrites for calls to global functions written by simple name, after the base call
 * actions have run. Calls in first-class callable form and member calls are skipped. The rest are
 * dispatched by function name. A json_decode statement alone in a try becomes a json_validate
 * check, and a top-level define becomes a const declaration. is_null becomes a strict null
 * comparison that absorbs surrounding negations, and array_merge becomes an array literal using
 * spread. Each helper returns null or nothing when its pattern does not match, and replacement
 * text is built from the buffer when the action is applied.
 */
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using System;
using System.Collections.Generic;
using System.Text;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using static Renvilia.PHP.ControlFlow.NameUtils;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Comparison;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    internal class DirectFcnCallAction : BaseFcnCallAction<DirectFcnCall>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, DirectFcnCall expr, Text.Span range)
        {
            base.Resolve(result, project, expr, range);

            // `f(...)` produces a callable rather than a call, so none of the rewrites below
            // apply.
            if (expr.CallSignature.IsCallableConvert)
            {
                return;
            }

            if (expr.IsMemberOf == null)
            {
                // Only names written without a namespace qualifier are considered.
                if (expr.FullName.OriginalName.IsSimpleName)
                {
                    // The json_decode and define rewrites both require the call to be the entire
                    // expression statement.
                    if (expr.ContainingElement is ExpressionStmt)
                    {
                        if (expr.SimpleName == SpecialNames.json_decode.Name)
                        {
                            // AddNotNull is used because each helper returns null when its pattern
                            // does not match.
                            result.AddNotNull(void_json_decode(project, expr));
                        }

                        if (expr.SimpleName == SpecialNames.define.Name)
                        {
                            result.AddNotNull(define_to_const(expr));
                        }
                    }

                    if (expr.SimpleName.Equals("is_null"))
                    {
                        if (expr.CallSignature.Parameters != null)
                        {
                            if (expr.CallSignature.Parameters.Length == 1)
                            {
                                var start = (ILangElement)expr;
                                var neg = false;

                                // Walks outward through enclosing nodes. Each `!` flips neg, and
                                // an `== true` comparison is absorbed without flipping. The
                                // replaced span grows to the outermost absorbed node, so
                                // `!is_null($x)` becomes `$x !== null`.
                                while (true)
                                {
                                    var par = start.ContainingElement;
                                    if (par is IExpression && ((IExpression)par).IsLogicNegation(out _))
                                    {
                                        start = par;
                                        neg = !neg;
                                    }
                                    else if (par is BinaryEx bex && bex.Operation == Operations.Equal && bex.RightExpr.IsTrueConstant())
                                    {
                                        start = par;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }

                                string op = neg ? "!==" : "===";

                                result.Add(new SimpleCodeAction($"replace with {op} null", KnownCodeActions.ReplaceWithStrictNullEqual, start.Span, (buffer) => buffer.GetText(SyntaxFacts.GetParamExpr(expr.CallSignature, 0).Span) + $" {op} null"));
                            }
                        }
                    }

                    if (expr.SimpleName.Equals("array_merge"))
                    {
                        if (CodeActionsHelper.CanConvertArrayMergeToSpreadOperator(project, expr.CallSignature))
                        {
                            // A compound action, because the rewrite is several separate edits
                            // produced by array_merge_to_spread.
                            result.Add(new SimpleCompoundCodeAction("replace with array spread operator", KnownCodeActions.ReplaceWithSpread, expr.Span, (buffer) => array_merge_to_spread(buffer, expr)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The name and its parentheses become brackets. Empty array literals are removed with
        /// their parameter span, up to the next argument if any; every other argument gets a
        /// "..." prefix, so "array_merge([], $a, [1])" turns into "[...$a, ...[1]]" once the
        /// compound edit completes.
        /// </summary>
        private static IEnumerable<TextReplacement> array_merge_to_spread(TokensBuffer buffer, DirectFcnCall array_merge)
        {
            // Parameters is indexed directly, so every argument position, including missing ones,
            // is walked.
            var sig = array_merge.CallSignature;
            var ps = sig.Parameters;

            // array_merge( => [
            yield return new TextReplacement { Span = Text.Span.FromBounds(array_merge.Span.Start, sig.Span.Start + 1), NewText = "[" };

            for (int i = 0; i < ps.Length; i++)
            {
                var p = ps[i];
                // Missing argument slots produce no edit.
                if (p.Exists == false)
                {
                    continue;
                }
                if (p.Expression is ArrayEx x)
                {
                    if (x.HasItems)
                    {
                        // [1,2,3] => ...[1,2,3]
                        yield return TextReplacement.Insert("...", p.Expression.Span.Start);
                    }
                    else
                    {
                        // [] => removed with the comma after it, up to the next argument
                        yield return TextReplacement.Remove(i + 1 < ps.Length ? Text.Span.FromBounds(p.Span.Start, ps[i + 1].Span.Start) : p.Span);
                    }
                }
                else
                {
                    // $a => ...$a
                    yield return TextReplacement.Insert("...", p.Expression.Span.Start);
                }
            }

            // ) => ]
            yield return new TextReplacement { Span = new Text.Span(sig.Span.End - 1, 1), NewText = "]" };
        }

        /// <summary>
        /// Returns a `const` replacement for `define("NAME", value)` or null when the pattern does
        /// not fit.
        /// </summary>
        private static ICodeAction? define_to_const(DirectFcnCall call)
        {
            if (call.CallSignature.IsCallableConvert)
            {
                // define(...) first-class callable syntax
                return null;
            }

            // only in the global code
            for (var parent = call.ContainingElement; parent != null; parent = parent.ContainingElement)
            {
                if (parent is ExpressionStmt)
                {
                    continue;
                }
                else if (parent is GlobalCode)
                {
                    break;
                }
                else if (parent is NamespaceDecl ns && !ns.QualifiedName.HasValue)
                {
                    continue;
                }
                else
                {
                    return null;
                }
            }

            var ps = call.CallSignature.Parameters;
            if (ps.Length >= 2)
            {
                // The first argument must be a string literal holding a valid identifier, as in
                // `define("FOO", 1)`.
                if (ps[0].Expression is StringLiteral namelit && NameUtils.IsValidIdentifier(namelit.Value))
                {
                    // A named first argument is accepted only when its parameter name contains
                    // "name".
                    if (!ps[0].Name.HasValue || ps[0].Name!.Value.Name.Value.IndexOf("name", StringComparison.Ordinal) >= 0)
                    {
                        // The value must be a literal or a global constant, so `define("A", B)`
                        // converts but `define("A", f())` does not.
                        if (ps[1].Expression is Literal || ps[1].Expression is GlobalConstUse)
                        {
                            if (ps.Length >= 3 && ps[2].Exists)
                            {
                                // A present third argument blocks the rewrite unless it is literal
                                // false, so `define("X", 1, false)` still converts and the false
                                // is dropped.
                                if (!ps[2].Expression.IsBoolLiteral(out var v) || v != false)
                                {
                                    // define("X", "Y", case-insensitive)
                                    return null;
                                }
                            }

                            // The call span is replaced, so the statement's semicolon stays and
                            // `define("FOO", 1);` becomes `const FOO = 1;`.
                            return new SimpleCodeAction("const " + namelit.Value, KnownCodeActions.ReplaceWithConst, call.Span, (buffer) => "const " + namelit.Value + " = " + AstUtils.GetText(buffer, ps[1].Expression));
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes a json_validate call from the json_decode arguments, skipping index 1 and any
        /// JSON_THROW_ON_ERROR constant. For example, `json_decode($s, true, 512,
        /// JSON_THROW_ON_ERROR)` becomes `json_validate($s, 512)`.
        /// </summary>
        private static void AppendJsonDecodeAsJsonValidate(StringBuilder sb, TokensBuffer tokens, DirectFcnCall expr)
        {
            if (expr.ContainingNamespace != null)
            {
                // Inside a namespace the name is written fully qualified, so the global function
                // is called.
                sb.Append('\\');
            }
            sb.Append(SpecialNames.json_validate.ToString());
            sb.Append('(');
            var args = expr.CallSignature.Parameters;
            for (int i = 0; i < args.Length; i++)
            {
                if (i != 1 /* param $associative */)
                {
                    if (!args[i].Expression.IsConstantUse(new QualifiedName(new Name("JSON_THROW_ON_ERROR"))))
                    {
                        // don't need JSON_THROW_ON_ERROR as we catch the exception
                        if (i > 0)
                        {
                            sb.Append(", ");
                        }
                        if (args[i].Exists)
                        {
                            sb.Append(tokens.GetText(args[i].Span));
                        }
                    }
                }
            }

            sb.Append(')');
        }

        /// <summary>
        /// Matches `try { json_decode(...); } catch (...) { ... }`, where the try body has exactly
        /// one statement, there is one catch and no finally. The whole try is replaced by `if
        /// (json_validate(...) === false) { catch body }`. The decoded value is discarded by the
        /// statement, so only validity matters.
        /// </summary>
        private static ICodeAction? void_json_decode(IProjectContainer project, DirectFcnCall expr)
        {
            if (expr.ContainingElement is ExpressionStmt stmt)
            {
                if (stmt.ContainingElement is BlockStmt block)
                {
                    if (block.ContainingElement is TryStmt trystmt)
                    {
                        if (trystmt.Body is IBlockStatement body && body.Statements.Count == 1 && trystmt.FinallyItem == null && trystmt.Catches.Length == 1)
                        {
                            if (project.Environment.IsPhpVersionOrHigher(8, 3) != false)
                            {
                                // json_validate is a new function of PHP 8.3
                                var desc = $"{SpecialNames.json_validate}";

                                return new SimpleCodeAction(desc, KnownCodeActions.ReplaceWithJsonValidate, trystmt.Span, (tokens) =>
                                {
                                    // The pooled builder is released by GetStringAndFree, which
                                    // also returns its text.
                                    var sb = ObjectPool.StringBuilderPool.Allocate();
                                    sb.Append("if (");
                                    AppendJsonDecodeAsJsonValidate(sb, tokens, expr);
                                    sb.Append(" === false");
                                    sb.Append(')');
                                    sb.Append(' ');
                                    sb.Append(AstUtils.GetText(tokens, trystmt.Catches[0].Body));
                                    return ObjectPool.StringBuilderPool.GetStringAndFree(sb);
                                });
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
