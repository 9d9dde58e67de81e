/*
 * Represents a template argument, known only by its name, as a type reference that is neither
 * object, array, primitive nor lambda. Moving it between type contexts yields the same instance,
 * and members that only make sense for concrete types throw or return empty values. Assignability
 * checks record the incoming type mask under the argument's name in the caller's binding and then
 * defer to the optional bound. Equality and hashing use the name alone.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    sealed class GenericArgumentTypeRef : ITypeRef, IEquatable<ITypeRef>, IEquatable<GenericArgumentTypeRef>
    {
        public Name Name { get; }

        public GenericArgumentTypeRef(Name name, ITypeRef bound = null)
        {
            this.Name = name;
            this.BoundArgument = bound;
        }

        #region ITypeRef

        public QualifiedName QualifiedName => new QualifiedName(Name);
        public bool IsObject => false;
        public bool IsArray => false;
        public bool IsPrimitiveType => false;
        public bool IsLambda => false;
        public bool IsGenericArgument => true;
        public bool IsTemplateArgument => true;

        public ITypeRef BoundArgument { get; }   // can be NULL

        public IEnumerable<object> Keys => throw new InvalidOperationException();
        public KeyValuePair<TypeRefElementKey, TypeRefMask>[] ArrayItems => null;
        public TypeRefMask ElementType => default(TypeRefMask);
        TypeRefMask[] ITypeRef.TypeArguments => EmptyArray<TypeRefMask>.Instance;
        public TypeRefMask LambdaReturnType => throw new InvalidOperationException();
        public LambdaFunctionExpr LambdaFunctionExpr => throw new InvalidOperationException();

        public PhpDataType TypeCode => PhpDataType.Undefined;

        /// <summary>
        /// Returns this for any source and target because the argument holds no mask tied to a
        /// context.
        /// </summary>
        public ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0) => this;

        public bool IsAssignableFrom(ITypeRefContext typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            // A void mask is accepted before BindTemplateType runs, so no template type is
            // recorded for it.
            if (tmask.IsVoid)
            {
                return true;
            }

            // the argument takes the given type; a bound argument accepts only what its bound accepts
            binding.BindTemplateType(Name, typeCtx, tmask);

            return BoundArgument == null || BoundArgument.IsAssignableFrom(typeCtx, tmask, expression, classGraphObj, ref binding);
        }

        #endregion

        #region IEquatable

        /// <summary>
        /// The bound is ignored here and in Equals, so two arguments with the same name but
        /// different bounds compare equal and hash alike.
        /// </summary>
        public override int GetHashCode() => Name.GetHashCode();
        public override bool Equals(object obj) => ReferenceEquals(this, obj) || Equals(obj as GenericArgumentTypeRef);
        public bool Equals(ITypeRef other) => Equals(other as GenericArgumentTypeRef);
        public bool Equals(GenericArgumentTypeRef other) => other != null && other.Name == this.Name;

        #endregion
    }
}
