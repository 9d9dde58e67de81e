using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// The scope in which type names are resolved: what <c>self</c>, <c>parent</c> and template
    /// type names stand for.
    /// </summary>
    public interface ITypeContext
    {
        /// <summary>
        /// Type of <c>self</c> in context <paramref name="ctx"/>.
        /// </summary>
        TypeRefMask GetSelfTypeRef(ITypeRefContext ctx);

        /// <summary>
        /// Type of <c>parent</c> in context <paramref name="ctx"/>.
        /// </summary>
        TypeRefMask GetParentTypeRef(ITypeRefContext ctx);

        /// <summary>
        /// Resolves the template type argument or type alias <paramref name="name"/> declared by the scope.
        /// </summary>
        bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask);
    }
}
