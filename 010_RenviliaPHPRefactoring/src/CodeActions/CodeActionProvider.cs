/*
 * Adapts a provider written for one element type to the untyped ICodeActionProvider interface. The
 * explicit members report TElement as the element type and pass each Resolve call to the abstract
 * typed overload.
 */
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.CodeActions
{
    abstract class CodeActionProvider<TElement> : ICodeActionProvider<TElement> where TElement : ILangElement
    {
        public abstract void Resolve(IList<ICodeAction> result, IProjectContainer project, TElement element, Renvilia.PHP.Text.Span range);

        Type ICodeActionProvider.ElementType => typeof(TElement);

        void ICodeActionProvider.Resolve(IList<ICodeAction> result, IProjectContainer project, ILangElement element, Renvilia.PHP.Text.Span range)
        {
            // An element of any other type is ignored and adds nothing to result.
            if (element is TElement e) this.Resolve(result, project, e, range);
        }
    }
}
