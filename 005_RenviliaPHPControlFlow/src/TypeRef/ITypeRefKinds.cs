using System.Collections.Generic;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// A type with a call signature: a closure or a <c>callable(...)</c> type; it is also the function node of the closure.
    /// </summary>
    public interface ICallableTypeRef : ITypeRef, Renvilia.PHP.Nodes.IFunctionNode
    {
        new int ParamsCount { get; }

        string GetParameterName(int index);

        /// <summary>
        /// Type of the parameter at <paramref name="index"/>, in the context of the type.
        /// </summary>
        TypeRefMask GetParameterType(int index);

        TypeRefMask GetReturnType();

        /// <summary>
        /// Type of <c>$this</c> bound in the closure, if known.
        /// </summary>
        bool HasThisType(out TypeRefMask tmask);
    }

    /// <summary>
    /// A type made of named items: an array shape or an object shape.
    /// </summary>
    public interface IStructuredTypeRef : ITypeRef
    {
        /// <summary>
        /// The items by their key, sorted by key.
        /// </summary>
        KeyValuePair<TypeRefElementKey, TypeRefMask>[] Properties { get; }
    }

    /// <summary>
    /// An object shape, <c>object{'name': string}</c>.
    /// </summary>
    public interface IStructuredObjectTypeRef : IStructuredTypeRef
    {
    }

    /// <summary>
    /// A template type argument (<c>@template T of Bound</c>).
    /// </summary>
    public interface ITemplateTypeRef : ITypeRef
    {
        Name Name { get; }

        /// <summary>
        /// The bound of the template type; any type when it has none.
        /// </summary>
        TypeRefMask OfType { get; }
    }
}
