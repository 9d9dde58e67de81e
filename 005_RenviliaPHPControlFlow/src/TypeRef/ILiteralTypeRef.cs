/*
 * A type reference that carries a literal value and can be compared with other type references.
 */
using Renvilia.PHP.Nodes.TypeRef;
using System;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    public interface ILiteralTypeRef : ITypeRef, IEquatable<ITypeRef>
    {
        object Value { get; }
    }
}
