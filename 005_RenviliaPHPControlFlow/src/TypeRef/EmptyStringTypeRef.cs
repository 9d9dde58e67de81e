/*
 * Describes the type of the empty string literal. It reports itself as a primitive of string type
 * and keeps no state, so every instance equals every other. It accepts a mask when that mask is
 * any-type or can convert implicitly to string.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// Represents <c>""</c> (empty string literal).
    /// </summary>
    sealed class EmptyStringTypeRef : ILiteralTypeRef, IEquatable<EmptyStringTypeRef>
    {
        /// <summary>
        /// Literal consumers read the value as string.Empty.
        /// </summary>
        object ILiteralTypeRef.Value => string.Empty;

        public QualifiedName QualifiedName => QualifiedName.String;

        public bool IsObject => false;
        public bool IsArray => false;
        public bool IsPrimitiveType => true;
        public bool IsLambda => false;
        public bool IsTemplateArgument => false;

        public KeyValuePair<TypeRefElementKey, TypeRefMask>[] ArrayItems => null;
        public TypeRefMask ElementType => TypeRefMask.AnyType;

        TypeRefMask[] ITypeRef.TypeArguments => EmptyArray<TypeRefMask>.Instance;
        public TypeRefMask LambdaReturnType => TypeRefMask.AnyType;

        public PhpDataType TypeCode => PhpDataType.String;

        /// <summary>
        /// Nothing here depends on a context, so the same instance works in any target context.
        /// </summary>
        public ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0) => this;

        public bool IsAssignableFrom(ITypeRefContext typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            // Any-type masks are accepted without consulting the class graph.
            if (tmask.IsAnyType)
                return true;

            // Both casts throw InvalidCastException unless the caller passes the concrete context
            // and class graph types.
            return TypeHelpers.IsImplicitConversionToString(tmask, (TypeRefContext)typeCtx, (ClassRefGraph)classGraphObj);
        }

        /// <summary>
        /// A constant hash agrees with Equals, because any two non-null instances compare equal.
        /// </summary>
        public override int GetHashCode() => 0x4343;
        public override bool Equals(object obj) => ReferenceEquals(this, obj) || this.Equals(obj as EmptyStringTypeRef);
        public bool Equals(ITypeRef other) => Equals(other as EmptyStringTypeRef);
        public bool Equals(EmptyStringTypeRef other) => other != null;
    }
}
