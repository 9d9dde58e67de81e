/*
 * Models PHP string types that carry a type argument, such as class-string or callable-string, for
 * type analysis. The abstract base stores the argument mask and implements the type-reference
 * contract as a primitive string type. Each sealed subclass supplies its special name, node kind,
 * a factory and kind-specific equality. Transfer uses the factory to rebuild the same kind in
 * another context. Assignability checks turn `::class` expressions or string literals into class
 * masks and compare them with the argument through TypeRefHelpers, using a class graph passed in
 * as an object.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    #region StringTypeRef

    internal abstract class StringTypeRef : ITypeRef, IStringLikeTypeRef
    {
        /// <summary>
        /// Factory that Transfer uses, so a copy moved to another context keeps the concrete
        /// subclass and therefore its special name and equality.
        /// </summary>
        protected abstract StringTypeRef Create(TypeRefMask typeArgument);

        public abstract string SpecialName { get; }
        public abstract NodeKind NodeKind { get; }

        public StringTypeRef(TypeRefMask typeArgument)
        {
            this.TypeArgument = typeArgument;
        }

        #region ITypeRef

        public QualifiedName QualifiedName => QualifiedName.String;

        public bool IsObject => false;

        public bool IsArray => false;

        public bool IsPrimitiveType => true;

        public bool IsLambda => false;

        public bool IsTemplateArgument => false;

        /// <summary>
        /// Mask of the type the string is constrained to name; void or AnyType makes Transfer
        /// return this instance unchanged.
        /// </summary>
        public TypeRefMask TypeArgument { get; }

        public KeyValuePair<TypeRefElementKey, TypeRefMask>[] ArrayItems => null;

        public TypeRefMask ElementType => TypeRefMask.AnyType;

        TypeRefMask[] ITypeRef.TypeArguments => EmptyArray<TypeRefMask>.Instance;

        public TypeRefMask LambdaReturnType => TypeRefMask.AnyType;

        public PhpDataType TypeCode => PhpDataType.String;

        public ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0)
        {
            // When the argument is void or any, or both contexts are the same, the same instance
            // is returned. Otherwise the argument is added to the target context with nesting
            // increased by one, and a new instance of the same kind wraps the resulting mask.
            if (TypeArgument.IsVoid || TypeArgument.IsAnyType || source == target)
            {
                return this; // no transfer necessary
            }
            else
            {
                return Create(target.AddToContext(source, TypeArgument, nested + 1));
            }
        }

        /// <summary>
        /// Delegates to TypeRefHelpers.IsAssignableFrom with no expression, checking the given
        /// class mask against TypeArgument; the binding passed by reference may be updated by that
        /// call.
        /// </summary>
        private bool IsTypeArgumentAssignableFrom(TypeRefContext typeCtx, TypeRefMask classTypeMask, ClassRefGraph classGraphObj, ref TypeRefBinding binding)
        {
            bool added = true;

            added = TypeRefHelpers.IsAssignableFrom(typeCtx, TypeArgument, classTypeMask, null, classGraphObj, ref binding);

            return added;
        }

        /// <summary>
        /// Cases are tried in order: a `::class` expression, a string literal, a string-typed mask,
        /// then an object convertible to string. The first two depend only on the named class, not
        /// on tmask.
        /// </summary>
        public bool IsAssignableFrom(ITypeRefContext typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            var classGraph = (ClassRefGraph)classGraphObj;
            var typeRefContext = (TypeRefContext)typeCtx;

            // For `X::class`, the mask of X is resolved in the expression's context and checked
            // against the argument.
            if (expression is PseudoClassConstUse pconstuserx && pconstuserx.Type == PseudoClassConstUse.Types.Class)
            {
                return IsTypeArgumentAssignableFrom(typeRefContext, typeCtx.GetTypeMask(pconstuserx.TargetType, TypeContextExtensions.Create(pconstuserx), null), classGraph, ref binding);
            }

            if (expression is StringLiteral lit)
            {
                // A literal must be a valid class name and present in the class graph. For
                // example, a literal naming a class absent from the graph yields false before any
                // mask comparison.
                if (TypeHelpers.IsValidClassName(lit.Value) == false)
                {
                    return false;
                }

                var classNameFromString = QualifiedName.Parse(lit.Value, true);
                if (classGraph[classNameFromString].Exists == false)
                    return false;

                return IsTypeArgumentAssignableFrom(typeRefContext, typeCtx.GetTypeMask(classNameFromString, TypeContextExtensions.Create((ILangElement)expression)), classGraph, ref binding);
            }

            // For string masks, each string-like member with a constrained argument is checked
            // against this argument only for its effect on binding; the method returns true
            // whatever those checks give.
            if (typeCtx.IsString(tmask))
            {
                var allStrings = typeRefContext.GetStringTypes(tmask);
                foreach (var strType in allStrings)
                {
                    if (strType is IStringLikeTypeRef stringLikeTypeRef && !stringLikeTypeRef.TypeArgument.IsAnyType)
                    {
                        IsTypeArgumentAssignableFrom(typeRefContext, stringLikeTypeRef.TypeArgument, classGraph, ref binding);
                    }
                }

                return true;
            }

            // Reached only for masks that are not strings, where an object type convertible to
            // string is accepted.
            if (typeCtx.IsString(tmask) || TypeHelpers.IsObjectConvertibleToString(tmask, (TypeRefContext)typeCtx, classGraph))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mixes 5 with the low 32 bits of the argument mask, so every subclass with the same
        /// argument gets the same hash; Equals separates them by concrete type.
        /// </summary>
        public override int GetHashCode() => 5 ^ (int)(ulong)TypeArgument;

        /// <summary>
        /// Any ITypeRef goes to the subclass's typed Equals; other objects compare by reference.
        /// </summary>
        public override bool Equals(object obj) => obj is ITypeRef other ? Equals(other) : this == obj;

        public abstract bool Equals(ITypeRef other);

        #endregion
    }

    internal sealed class ClassStringTypeRef : StringTypeRef
    {
        public override string SpecialName => "class-string";

        public override NodeKind NodeKind => NodeKind.ClassStringTypeRef;

        public ClassStringTypeRef(TypeRefMask typeArgument) : base(typeArgument) { }

        protected override StringTypeRef Create(TypeRefMask typeArgument) => new ClassStringTypeRef(typeArgument);

        /// <summary>
        /// Equal only to another ClassStringTypeRef whose argument mask matches, so a class-string
        /// and an interface-string with the same argument differ.
        /// </summary>
        public override bool Equals(ITypeRef other) => other is ClassStringTypeRef other2 && other2.TypeArgument == TypeArgument;
    }

    internal sealed class InterfaceStringTypeRef : StringTypeRef
    {
        public override string SpecialName => "interface-string";

        /// <summary>
        /// Reports the same node kind as class-string; only SpecialName and the runtime type tell
        /// them apart.
        /// </summary>
        public override NodeKind NodeKind => NodeKind.ClassStringTypeRef;

        public InterfaceStringTypeRef(TypeRefMask typeArgument) : base(typeArgument) { }

        protected override StringTypeRef Create(TypeRefMask typeArgument) => new InterfaceStringTypeRef(typeArgument);

        public override bool Equals(ITypeRef other) => other is InterfaceStringTypeRef other2 && other2.TypeArgument == TypeArgument;
    }

    internal sealed class TraitStringTypeRef : StringTypeRef
    {
        public override string SpecialName => "trait-string";

        public override NodeKind NodeKind => NodeKind.ClassStringTypeRef;

        public TraitStringTypeRef(TypeRefMask typeArgument) : base(typeArgument) { }

        protected override StringTypeRef Create(TypeRefMask typeArgument) => new TraitStringTypeRef(typeArgument);

        public override bool Equals(ITypeRef other) => other is TraitStringTypeRef other2 && other2.TypeArgument == TypeArgument;
    }

    internal sealed class EnumStringTypeRef : StringTypeRef
    {
        public override string SpecialName => "enum-string";

        public override NodeKind NodeKind => NodeKind.ClassStringTypeRef;

        public EnumStringTypeRef(TypeRefMask typeArgument) : base(typeArgument) { }

        protected override StringTypeRef Create(TypeRefMask typeArgument) => new EnumStringTypeRef(typeArgument);

        public override bool Equals(ITypeRef other) => other is EnumStringTypeRef other2 && other2.TypeArgument == TypeArgument;
    }

    internal sealed class CallableStringTypeRef : StringTypeRef
    {
        public override string SpecialName => "callable-string";

        /// <summary>
        /// Unlike the class-like kinds, it reports the callable node kind while still being a
        /// string type.
        /// </summary>
        public override NodeKind NodeKind => NodeKind.CallableTypeRef;

        public CallableStringTypeRef(TypeRefMask typeArgument) : base(typeArgument) { }

        protected override StringTypeRef Create(TypeRefMask typeArgument) => new CallableStringTypeRef(typeArgument);

        public override bool Equals(ITypeRef other) => other is CallableStringTypeRef other2 && other2.TypeArgument == TypeArgument;
    }

    #endregion
}
