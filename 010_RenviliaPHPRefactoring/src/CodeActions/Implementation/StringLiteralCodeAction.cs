/*
 * Offers to replace a string literal holding a namespace-qualified class name, such as
 * `'App\Models\User'`, with a `::class` expression. The name is shortened against the naming
 * context in effect at the literal. The shortened text also serves as the action's title.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    class StringLiteralCodeAction : CodeActionProvider<StringLiteral>
    {
        public override void Resolve(IList<ICodeAction> result, global::PHP.VisualStudio.Language.Nodes.Project.IProjectContainer project, StringLiteral expr, Span range)
        {
            if (IsQNF(expr.Value.AsSpan()))
            {
                var qn = QualifiedName.Parse(expr.Value, true);

                var context = ControlFlow.NameUtils.GetNamingContext(expr);
                var shortname = ControlFlow.NameUtils.ToShortString(qn, AliasKind.Type, context) + "::class";

                result.Add(new SimpleCodeAction(shortname, KnownCodeActions.ReplaceWithClassPseudoConst, expr.Span, (buffer) => shortname));
            }
        }

        /// <summary>
        /// Accepts only identifier segments joined by single backslashes, with at least one
        /// backslash. `A\B` passes, but `AB`, `\A`, `A\\B`, `A\` and `A-B` each fail, through an
        /// empty segment or a zero separator count.
        /// </summary>
        static bool IsQNF(ReadOnlySpan<char> value)
        {
            var pathes = 0;
            while (true)
            {
                if (value.Length == 0) return false;

                int length = 0;
                for (; length < value.Length; length++)
                {
                    var ch = value[length];

                    // Digits are allowed only after the first character of a segment, so `A\1B` is
                    // rejected.
                    if (!(ch is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '_' || (ch is >= '0' and <= '9' && length > 0)))
                    {
                        break;
                    }
                }

                if (length == 0) return false;

                value = value.Slice(length);
                if (value.Length == 0) break;

                if (value[0] == '\\')
                {
                    pathes++;
                    value = value.Slice(1);
                }
            }

            return pathes > 0;
        }
    }
}
