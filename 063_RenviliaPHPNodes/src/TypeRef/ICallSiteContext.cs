using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// What is known at a call site: the class the member is called on, and the types bound to
    /// template type arguments.
    /// </summary>
    public interface ICallSiteContext
    {
        /// <summary>
        /// Gets the type bound to the template type <paramref name="tname"/>, in context <paramref name="ctx"/>.
        /// </summary>
        bool TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask);

        /// <summary>
        /// Gets the type the member is called on, in context <paramref name="ctx"/>; a void mask if
        /// not known.
        /// </summary>
        TypeRefMask GetCallingTypeRef(ITypeRefContext ctx, TypeRefMask[] typeArgs = null);
    }

    /// <summary>
    /// Call site that can also tell whether it binds anything and which class it is called on.
    /// </summary>
    public interface ICallSiteContext2 : ICallSiteContext
    {
        /// <summary>
        /// No template type is bound by this context.
        /// </summary>
        bool IsEmptyBinding { get; }

        /// <summary>
        /// Name of the calling class, or <c>null</c>.
        /// </summary>
        QualifiedName? GetCallingTypeName();
    }
}
