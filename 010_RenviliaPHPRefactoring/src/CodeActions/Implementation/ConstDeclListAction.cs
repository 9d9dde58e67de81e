/*
 * Suggests an explicit type for an untyped constant declaration. It fires only when the PHP 8.3
 * version test does not return false and the declaration holds exactly one constant. The type name
 * is derived from the initializer expression, and the edit inserts it in front of the constant
 * name.
 */
using System.Collections.Generic;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    internal class ConstDeclListAction : CodeActionProvider<ConstDeclList>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, ConstDeclList element, Span range)
        {
            // typed class constants: e.g. const string FOO = "bar"; PHP 8.3
            if (element.Type == null && project.Environment.IsPhpVersionOrHigher(8, 3) != false)
            {
                if (element.Constants.Count == 1)
                {
                    var c = element.Constants[0];
                    // A null result means no type name could be derived from the initializer, and
                    // no action is offered.
                    var type = AstHelpers.GetExpressionTypeName(c.Initializer);
                    if (type != null)
                    {
                        // Only the name span is replaced, so if the derived name is string, `FOO`
                        // becomes `string FOO`.
                        result.Add(new SimpleCodeAction($"Typed constant {type} {c.Name.Value}", KnownCodeActions.AddConstType, c.NameSpan, tokens => $"{type} {c.Name.Value}"));
                    }
                }
            }
        }
    }
}
