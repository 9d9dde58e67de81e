/*
 * For any FunctionCall type, looks for unpacked arguments whose expression is an array literal
 * with no explicit keys. For each one it offers an action that drops the spread and the array
 * brackets, so the items are passed inline. Calls with no arguments, or written as first-class
 * callables, yield nothing.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    class BaseFcnCallAction<TElement> : CodeActionProvider<TElement>
        where TElement : FunctionCall
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, TElement element, Span range)
        {
            var items = element.CallSignature.Parameters;
            if (items.Length == 0)
            {
                return;
            }

            if (element.CallSignature.IsCallableConvert)
            {
                // first-class callable syntax foo(...)
                return;
            }

            // Every qualifying argument gets its own action, each replacing just that argument's
            // span.
            for (int i = 0; i < items.Length; i++)
            {
                var param = items[i];
                if (param.IsUnpack)
                {
                    // target expression is an array:
                    if (param.Expression is ArrayEx arrayExpr)
                    {
                        // when there were no index:
                        if (AstUtils.IsAllWithoutIndex(arrayExpr.Items))
                        {
                            // Drops everything up to the opening bracket or parenthesis and the
                            // closing character, so both [...] and array(...) literals work.
                            var array_span = arrayExpr.Span;
                            // The edit reads the array's text from the token buffer when invoked,
                            // not when the action is offered.
                            result.Add(new SimpleCodeAction("spread operator is unnecessary", KnownCodeActions.RemoveUnnecessarySpread, param.Span, (tokens) =>
                            {
                                var text = tokens.GetTextAsSpan(array_span);
                                int open = text.IndexOfAny('[', '(');
                                // Slicing from after the opening character with length text.Length
                                // - open - 2 also drops the closing character. Trimming spaces,
                                // tabs and commas then removes a trailing comma. For example, "[1,
                                // 2,]" has open 0, and Slice(1, 5) gives "1, 2,", which trims to
                                // "1, 2".
                                return text.Slice(open + 1, text.Length - open - 2).Trim(" \t,".AsSpan()).ToString();
                            }));
                        }
                    }
                }
            }
        }
    }
}
