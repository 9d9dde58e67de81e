/*
 * Offers to rewrite a magic constant spelled with wrong letter casing, such as `__line__`, into
 * its uppercase form when the selection touches it.
 */
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    sealed class PseudoConstUseCodeAction : CodeActionProvider<PseudoConstUse>
    {
        public override void Resolve(IList<ICodeAction> result, global::PHP.VisualStudio.Language.Nodes.Project.IProjectContainer project, PseudoConstUse element, Span range)
        {
            if (AstHelpers.HasInvalidLetterCasingFlag(element))
            {
                var span = element.Span;
                if (span.IntersectsWith(range))
                {
                    // The new spelling comes from the token text for the constant's type rather
                    // than from the source. It replaces the whole element span and is also shown
                    // in the action title.
                    var newvalue = SyntaxFacts.GetTokenText(SyntaxFacts.GetPseudoConstUseToken(element.Type));

                    result.Add(new SimpleCodeAction("Uppercase magic constant " + newvalue, KnownCodeActions.UppercaseMagicConstant, span, _ => newvalue));
                }
            }
        }
    }
}
