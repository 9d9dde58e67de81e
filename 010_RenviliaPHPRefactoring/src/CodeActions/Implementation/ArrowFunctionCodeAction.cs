/*
 * Offers to replace an arrow function whose body is a call that only forwards the function's own
 * parameters with PHP 8.1 first-class callable syntax. The action appears only when the project
 * targets PHP 8.1 or higher and CodeActionsHelper.IsForwardCall accepts the pair of signatures. It
 * replaces the whole arrow function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project;
using Span = Renvilia.PHP.Text.Span;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    class ArrowFunctionCodeAction : CodeActionProvider<ArrowFunctionExpr>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, ArrowFunctionExpr func, Span range)
        {
            var lastexpression = func.Expression;
            // Only a body that is itself a function call can be a forwarding wrapper.
            if (lastexpression is FunctionCall fncall)
            {
                // Extended callable syntax only valid from PHP 8.1
                var isPhp8_1OrHigher = SemanticUtils.IsPhpVersionOrHigher(project, 8, 1);
                if (isPhp8_1OrHigher is false) return;

                if (CodeActionsHelper.IsForwardCall(func.Signature, fncall.CallSignature))
                {
                    // fn(...$params) => foo($$range$$(...$params)
                    result.Add(new SimpleCodeAction("Convert to callable syntax", KnownCodeActions.ReplaceWithCallableSyntax, func.Span, (tokens) => {

                        // foo(...$params)
                        // call(...params)$|
                        var call = SyntaxFacts.EntireSpan(fncall);
                        // Keeps the callee text, from the start of the call's entire span up to
                        // its argument list, and appends "(...)". For example, fn(...$params) =>
                        // foo(...$params) becomes foo(...).
                        return tokens.GetText(Span.FromBounds(call.Start, fncall.CallSignature.Span.Start)) + "(...)";
                    }));
                }
            }
        }
    }
}
