/*
 * Tries to resolve a string literal to a symbol; on success, gives its node kind and the element
 * it belongs to.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    public interface IWellKnownSemanticProvider
    {
        bool TryResolveSymbol(StringLiteral literal, out NodeKind kind, out ILangElement memberOf);
    }
}
