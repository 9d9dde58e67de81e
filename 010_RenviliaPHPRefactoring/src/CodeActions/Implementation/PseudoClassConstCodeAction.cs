/*
 * Offers to rewrite a `::class` constant written with wrong letter casing, such as `Foo::CLASS`,
 * to lowercase when the selection touches it.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    sealed class PseudoClassConstCodeAction : CodeActionProvider<PseudoClassConstUse>
    {
        public override void Resolve(IList<ICodeAction> result, global::PHP.VisualStudio.Language.Nodes.Project.IProjectContainer project, PseudoClassConstUse element, Span range)
        {
            if (AstHelpers.HasInvalidLetterCasingFlag(element))
            {
                var span = element.Span;
                if (span.IntersectsWith(range))
                {
                    // The replaced span is the last five characters of the element, which is the
                    // `class` keyword, so the class name before `::` stays untouched.
                    result.Add(new SimpleCodeAction("Replace with lowercased ::class", KnownCodeActions.LowercaseClassPseudoConst, Span.FromBounds(span.End - 5, span.End), tokens => "class"));
                }
            }
        }
    }
}
