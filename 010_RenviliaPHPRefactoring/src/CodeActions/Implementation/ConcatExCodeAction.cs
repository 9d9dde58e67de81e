/*
 * For a ConcatEx whose only operand is a plain variable, such as the interpolated string "$b",
 * offers to replace it with (string) $b.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    class ConcatExCodeAction : CodeActionProvider<ConcatEx>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, ConcatEx expr, Span range)
        {
            // convertability to (string) cast
            if (expr.Expressions.Length == 1)
            {
                var item = expr.Expressions[0];
                // The replaced span is widened by one character on each side, Start - 1 with
                // Length + 2, so the characters just outside the expression, such as the quotes of
                // "$b", are replaced too.
                if (item is DirectVarUse dvar)
                {
                    // (string) $b
                    result.Add(new SimpleCodeAction($"Convert to string cast", KnownCodeActions.ToStringCast, new Span(expr.Span.Start - 1, expr.Span.Length + 2), (tokens) => "(string) " + AstUtils.GetText(tokens, dvar)));
                }
            }
        }
    }
}
