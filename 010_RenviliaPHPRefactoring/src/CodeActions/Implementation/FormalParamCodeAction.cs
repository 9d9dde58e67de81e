/*
 * Provides the code-action entry for formal parameters, and its Resolve adds no actions. The file
 * also holds a helper that lines up a function's doc-comment @param tags with its formal
 * parameters by position, to find one parameter whose tag name differs.
 */
using System.Collections.Generic;
using PHP.VisualStudio.Language.Nodes.Project;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    internal class FormalParamCodeAction : CodeActionProvider<FormalParam>
    {
        public override void Resolve(IList<ICodeAction> result, IProjectContainer project, FormalParam p, Span range)
        {
        }

        private static bool ParamWasRenamed(FormalParam self, FormalParam[] ps, Ast.DocBlock.IDocBlock phpdoc, out ParamTag selfTag)
        {
            int i = 0;
            selfTag = null;
            foreach (var doc in phpdoc.GetParams())
            {
                if (doc.Variable.HasValue == false)
                {
                    // A tag without a variable name makes positional matching impossible.
                    return false;
                }
                if (i >= ps.Length)
                {
                    // more @param tags than formal parameters
                    return false;
                }
                var psi = ps[i];
                if (psi == null)
                {
                    return false;
                }
                // A mismatch at any position other than self rejects the whole match.
                if (psi.Name.Name != doc.Variable.Name) // exact string compare
                {
                    if (self != psi)
                    {
                        return false;
                    }
                    selfTag = doc;
                }

                i++;
            }

            // If all names match, selfTag stays null and the result is false.
            return selfTag != null;
        }
    }
}
