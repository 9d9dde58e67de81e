/*
 * Provider for method declarations whose Resolve adds nothing to the result.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Project;

namespace Renvilia.PHP.Refactoring.CodeActions.Implementation
{
    class MethodDeclCodeAction : CodeActionProvider<MethodDecl>
    {
        public override void Resolve(IList<ICodeAction> result, global::PHP.VisualStudio.Language.Nodes.Project.IProjectContainer project, MethodDecl expr, Span range)
        {
        }

        /// <summary>
        /// True for a `$this` variable use that is not a member access (IsMemberOf is null) or for
        /// a `parent` reserved type reference, and false for any other element.
        /// </summary>
        readonly Func<ILangElement, bool> s_isInstanceAccess = new Func<ILangElement, bool>(e => e is DirectVarUse vu ? vu.IsMemberOf == null && vu.VarName.IsThisVariableName : e is ReservedTypeRef rt ? rt.Type == ReservedTypeRef.ReservedType.parent : false);
    }
}
