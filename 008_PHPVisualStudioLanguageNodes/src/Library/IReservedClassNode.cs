/*
 * A named keyword node with help, tied to a type declaration and a reserved type.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    public interface IReservedClassNode : INodeWithHelp, IKeywordNode, IHasName
    {
        TypeDecl TypeContext { get; }

        ReservedTypeRef.ReservedType ReservedType { get; }
    }
}
