/*
 * Offers an action that rewrites a long-form array(...) expression as short [...] syntax. The edit
 * callback works on the token buffer. It checks that the first token is the array or list keyword
 * and copies any whitespace or comments that follow it. It then finds the opening parenthesis and
 * emits '[' plus the source text from after that parenthesis up to the expression's last
 * character, then ']'. The text is built in a pooled StringBuilder, which is returned to the pool
 * when the string is taken.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    /// <summary>
    /// Code action to convert <c>array(...)</c> to its short syntax <c>[...]</c>.
    /// </summary>
    class ArrayExCodeAction : CodeActionProvider<ArrayEx>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, ArrayEx expr, Span range)
        {
            // Only long-form arrays qualify. The action is then offered when the range touches the
            // keyword's span (expression start plus keyword length) or the zero-length point at
            // the expression's end.
            if (expr.IsShortSyntax == false)
            {
                // array keyword [%% range %%]( item, item,... )|
                if (range.IntersectsWith(new Span(expr.Span.Start, SyntaxFacts.GetTokenText(Tokens.T_ARRAY).Length)) || range.IntersectsWith(new Span(expr.Span.End, 0)))
                {
                    result.Add(new SimpleCodeAction("Short array syntax []", KnownCodeActions.ShortArraySyntax, expr.Span, (tokens) =>
                    {
                        // The callback runs later against the supplied token buffer, so the
                        // keyword token is found again by the expression's start offset.
                        var index = tokens.FindTokenAt(expr.Span.Start);
                        var token = tokens[index];
                        // Both the array and list keywords are accepted; any other token cancels
                        // the action with an exception.
                        if (token.Token != Tokens.T_ARRAY && token.Token != Tokens.T_LIST)
                        {
                            throw new InvalidOperationException(string.Format($"Unexpected token at {expr.Span.Start}, canceled."));
                        }

                        var sb = StringBuilderPool.Allocate();

                        // array keyword [array] [ws/comments] ( inner_array_expression )|[ws/comment][comments]
                        // array [ws/comment] ( [ws/comment] inner_array_expression )|
                        var inner_error_range = -1;
                        // The loop has no bound and ends only at the first token that is neither
                        // whitespace nor a comment.
                        for (int i = index + 1; ; i++)
                        {
                            token = tokens[i];
                            if (token.IsWhitespace || token.IsComment)
                            {
                                // array ( [ws/comment] inner_array_expression )|
                                sb.Append(tokens.GetText(token.Span));
                                continue;
                            }

                            // array ( [ws/comment] inner_array_expression )|
                            // array [ws/comment] ( [ws/comment] inner_array_expression )|
                            if (token.Token == (Tokens)'(')
                            {
                                // The position just after '(' is where the copied inner text
                                // starts.
                                inner_error_range = token.Span.End;
                                break;
                            }

                            // Any other token leaves inner_error_range at -1, which is rejected
                            // just below.
                            break;
                        }

                        if (inner_error_range < 0) throw new InvalidOperationException("Unexpected token in array() syntax.");

                        // $expr::close span before /*error range*/[ws/comment][comments]close
                        var inner_end = expr.Span.End - 1;

                        //[
                        sb.Append('[');

                        // [array] [ws/comment] ( [ws/comment] inner_array_expression [ws/comment] )|[comments]
                        // array [ws/comment] ( [ws/comment] inner_array_expression [ws/comment] )|[comments]
                        sb.Append(tokens.GetText(Span.FromBounds(inner_error_range, inner_end)));

                        //]
                        sb.Append(']');

                        // Returns the built text and hands the builder back to the pool.
                        return StringBuilderPool.GetStringAndFree(sb);
                    }));
                }
            }
        }
    }
}
