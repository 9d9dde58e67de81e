/*
 * Offers up to two rewrites for an anonymous function whose body holds exactly one statement. A
 * lone `return expr;` can become an arrow function, and a body that only calls, or returns, a call
 * forwarding the function's own parameters can become first-class callable syntax such as
 * `foo(...)`. Each offer is gated on the project's PHP version (7.4 and 8.1 respectively). The `!=
 * false` test means the version check only blocks an offer when it returns false.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    class LambdaFunctionCodeAction : CodeActionProvider<LambdaFunctionExpr>
    {
        public override void Resolve(IList<ICodeAction> result, global::PHP.VisualStudio.Language.Nodes.Project.IProjectContainer project, LambdaFunctionExpr func, Span range)
        {
            // convert to fn()
            if (func.Body != null && func.Body.Statements.Length == 1 &&
                func.Body.Statements[0] is JumpStmt { Type: JumpStmt.Types.Return, Expression: not null } jmpExpr &&
                SemanticUtils.IsPhpVersionOrHigher(project, 7, 4) != false &&
                Span.FromBounds(func.Span.Start, jmpExpr.Expression.Span.Start).IntersectsWith(range))
            {
                // A non-static closure is always offered, but a static one only when it sits
                // inside no attribute, constant declaration or formal parameter.
                if (!func.IsStatic || (func.LookupContainingElement<AttributeElement>() == null && func.LookupContainingElement<ConstantDecl>() == null && func.LookupContainingElement<FormalParam>() == null))
                {
                    // The new text keeps the `static` modifier, copies the parameter text as it
                    // stands and uses the entire span of the returned expression, so `function
                    // ($x) { return $x * 2; }` yields `fn($x) => $x * 2` when the parameter span
                    // covers the parentheses.
                    result.Add(new SimpleCodeAction("Convert to arrow function", KnownCodeActions.ReplaceWithArrowFn, func.Span, (buffer) =>
                        ((func.IsStatic ? "static " : "") + "fn" + buffer.GetText(func.ParametersSpan) + " => " + buffer.GetText(jmpExpr.Expression.EntireSpan()))));
                }
            }

            // Callable syntax:
            if (func.Body != null && func.Body.Statements.Length == 1 &&
                SemanticUtils.IsPhpVersionOrHigher(project, 8, 1) != false)
            {
                // pattern:
                //   fn / function (...) [use] {
                //     ===>
                //     foo(...)
                //   }

                FunctionCall fncall = null;

                if (func.Body.Statements[0] is ExpressionStmt expr && expr.Expression is FunctionCall fncall1)
                {
                    fncall = fncall1;
                }
                else if (func.Body.Statements[0] is JumpStmt jumpstmt && jumpstmt.Type == JumpStmt.Types.Return && jumpstmt.Expression is FunctionCall fncall2)
                {
                    fncall = fncall2;
                }

                // IsForwardCall compares the closure's signature with the call's argument list,
                // and only such a forwarding call is offered as callable syntax.
                if (fncall != null && CodeActionsHelper.IsForwardCall(func.Signature, fncall.CallSignature))
                {
                    // The new text is the source from the start of the call up to its argument
                    // list, followed by `(...)`, so `function ($a) { return foo($a); }` becomes
                    // `foo(...)`.
                    result.Add(new SimpleCodeAction("Convert to callable syntax", KnownCodeActions.ReplaceWithCallableSyntax, func.Span, (buffer) =>
                        buffer.GetText(Span.FromBounds(fncall.EntireSpan().Start, fncall.CallSignature.Span.Start)) + "(...)"));
                }
            }
        }
    }
}
