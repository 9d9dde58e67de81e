using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using AstTypeRef = Renvilia.PHP.Syntax.Ast.TypeRef;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// List of the types that the <see cref="TypeRefMask"/> values of one analysis index into.
    /// Each mask bit selects one <see cref="ITypeRef"/> of the context, so masks of different
    /// contexts must be moved by <see cref="AddToContext"/> before they are combined.
    /// </summary>
    public interface ITypeRefContext
    {
        /// <summary>
        /// Adds the type to the context if needed and gets its mask.
        /// </summary>
        TypeRefMask GetTypeMask(ITypeRef tref);

        /// <summary>
        /// Gets the mask of the class or primitive type named <paramref name="qname"/>.
        /// Reserved names (<c>self</c>, <c>parent</c>, <c>static</c>) and template type names are
        /// resolved through <paramref name="types"/> and <paramref name="binding"/>.
        /// </summary>
        TypeRefMask GetTypeMask(QualifiedName qname, ITypeContext types = null, ICallSiteContext binding = null, TypeRefMask[] typeargs = null);

        /// <summary>
        /// Gets the mask of a type hint of the syntax tree.
        /// </summary>
        TypeRefMask GetTypeMask(AstTypeRef tref, ITypeContext types = null, ICallSiteContext binding = null);

        /// <summary>
        /// Moves <paramref name="mask"/> of the context <paramref name="context"/> into this context.
        /// </summary>
        TypeRefMask AddToContext(ITypeRefContext context, TypeRefMask mask, int nested = 0);

        /// <summary>
        /// Gets the types selected by the mask.
        /// </summary>
        IEnumerable<ITypeRef> GetTypes(TypeRefMask mask);

        /// <summary>
        /// Gets the object types selected by the mask.
        /// </summary>
        IEnumerable<ITypeRef> GetObjectTypes(TypeRefMask mask);

        TypeRefMask GetNullTypeMask();

        TypeRefMask GetBooleanTypeMask();

        TypeRefMask GetIntTypeMask();

        TypeRefMask GetDoubleTypeMask();

        /// <summary>
        /// Mask of <c>int</c> and <c>float</c>.
        /// </summary>
        TypeRefMask GetNumberTypeMask();

        TypeRefMask GetStringTypeMask();

        /// <summary>
        /// Mask of the <c>object</c> type.
        /// </summary>
        TypeRefMask GetObjectTypeMask();

        /// <summary>
        /// Mask of an array of anything.
        /// </summary>
        TypeRefMask GetArrayTypeMask();

        /// <summary>
        /// Mask of an array whose elements are of <paramref name="elementType"/>.
        /// </summary>
        TypeRefMask GetArrayTypeMask(TypeRefMask elementType);

        /// <summary>
        /// Gets the part of the mask that selects objects.
        /// </summary>
        TypeRefMask GetObjectsFromMask(TypeRefMask mask);

        /// <summary>
        /// Gets the part of the mask that selects arrays.
        /// </summary>
        TypeRefMask GetArraysFromMask(TypeRefMask mask);

        /// <summary>
        /// Gets the type of the elements of the arrays (and array-like objects) in the mask.
        /// </summary>
        TypeRefMask GetElementType(TypeRefMask mask);

        /// <summary>
        /// Replaces the template type arguments of the mask by their constraints.
        /// </summary>
        TypeRefMask WithTypeArgumentsConstraints(TypeRefMask mask, bool keepUnconstrained);

        bool IsNull(TypeRefMask mask);

        bool IsNullable(TypeRefMask mask);

        bool IsBoolean(TypeRefMask mask);

        bool IsInteger(TypeRefMask mask);

        bool IsDouble(TypeRefMask mask);

        bool IsNumber(TypeRefMask mask);

        bool IsNumberOrBool(TypeRefMask mask);

        bool IsString(TypeRefMask mask);

        bool IsArray(TypeRefMask mask);

        bool IsObject(TypeRefMask mask);

        /// <summary>
        /// The mask selects the type <c>object</c> itself.
        /// </summary>
        bool IsAnObject(TypeRefMask mask);

        bool IsResource(TypeRefMask mask);

        bool IsLambda(TypeRefMask mask);

        bool IsMixed(TypeRefMask mask);

        bool IsTypeArgument(TypeRefMask mask);

        bool IsPrimitiveType(TypeRefMask mask);

        /// <summary>
        /// The types of the mask as PHP type text, e.g. <c>int|string</c>.
        /// </summary>
        string ToString(TypeRefMask mask);
    }
}
