/*
 * Offers constructor property promotion from a field declaration. The constructor must have a
 * same-named parameter that is not yet promoted, and that parameter must have a single promotable
 * assignment. The request span must not overlap the parameter, and the project's PHP version must
 * be 8.0 or later or undetermined.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Refactoring.Helpers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation;

class FieldDeclCodeAction : CodeActionProvider<FieldDecl>
{
    public override void Resolve(IList<ICodeAction> actions, IProjectContainer declaringModule, FieldDecl element, Span span)
    {
        // constructor property promotion
        var field = element.Name;
        var ctor = element.ContainingType.LookupConstructMethod();
        if (ctor != null)
        {
            // parameter
            if (SyntaxFacts.HasParameter(ctor.Signature.FormalParams, field, out int p, out var param) &&
             param.IsConstructorProperty == false)
            {
                // assingment
                if (CodeActionsHelper.TryFindSingleAssignmentThatCanbePromoted(ctor, param.Name, out IAssignmentEx assignment))
                {
                    // When the span touches the parameter, no action is added from the field side.
                    if (span.IntersectsWith(param.Span) == false)
                    {
                        // "!= false" also accepts an undetermined PHP version.
                        if (declaringModule.IsPhp80OrGreater() != false)
                        {
                            CodeActionsHelper.ConstructorPropertyPromotion(actions, param, element, assignment);
                        }
                    }
                }
            }
        }
    }
}
