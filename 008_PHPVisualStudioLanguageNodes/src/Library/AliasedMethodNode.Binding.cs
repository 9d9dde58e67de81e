using Renvilia.PHP.Nodes.TypeRef;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    partial class AliasedMethodNode
    {
        /// <summary>
        /// Gets the binding to call the trait method with (see <see cref="AliasedMemberNode.TransferBindingContext(Renvilia.PHP.Nodes.ITypeNode, Renvilia.PHP.Nodes.ITypeNode, QualifiedNameSpec, Renvilia.PHP.Syntax.NamingContext, Renvilia.PHP.Nodes.Tables.ITableTypeMember, ICallSiteContext)"/>).
        /// </summary>
        ICallSiteContext TransferBindingContext(ICallSiteContext binding) =>
            AliasedMemberNode.TransferBindingContext(_new_containingType, _trait_typeNode, _trait_typeName, _trait_typeNameNaming, _method, binding);
    }
}
