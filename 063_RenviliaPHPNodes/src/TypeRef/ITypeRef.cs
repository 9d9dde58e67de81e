using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// One type listed in an <see cref="ITypeRefContext"/>: a class, a primitive type, an array,
    /// a lambda or a template type argument. Its masks (element type, type arguments, ...) belong
    /// to the context that lists it.
    /// </summary>
    public interface ITypeRef : IEquatable<ITypeRef>
    {
        /// <summary>
        /// Name of the type, e.g. <c>int</c>, <c>array</c> or the class name.
        /// </summary>
        QualifiedName QualifiedName { get; }

        bool IsObject { get; }

        bool IsArray { get; }

        /// <summary>
        /// A PHP built-in type rather than a class.
        /// </summary>
        bool IsPrimitiveType { get; }

        bool IsLambda { get; }

        /// <summary>
        /// A template type argument (<c>@template T</c>) not bound to a type yet.
        /// </summary>
        bool IsTemplateArgument { get; }

        /// <summary>
        /// Known array items by their keys, or <c>null</c>.
        /// </summary>
        KeyValuePair<TypeRefElementKey, TypeRefMask>[] ArrayItems { get; }

        /// <summary>
        /// Type of the elements if the type is an array.
        /// </summary>
        TypeRefMask ElementType { get; }

        /// <summary>
        /// Generic type arguments, never <c>null</c>.
        /// </summary>
        TypeRefMask[] TypeArguments { get; }

        /// <summary>
        /// Return type if the type is a lambda.
        /// </summary>
        TypeRefMask LambdaReturnType { get; }

        PhpDataType TypeCode { get; }

        /// <summary>
        /// Gets this type with its masks moved from <paramref name="source"/> to <paramref name="target"/>.
        /// </summary>
        /// <param name="nested">Depth of nested transfers, to stop recursive types.</param>
        ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0);

        /// <summary>
        /// Whether a value of <paramref name="tmask"/> may be assigned to this type.
        /// Template types met on the way are bound into <paramref name="binding"/>.
        /// </summary>
        /// <param name="classGraphObj">The class graph of the analysis, typed as object since it lives above this part.</param>
        bool IsAssignableFrom(ITypeRefContext typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding);
    }
}
