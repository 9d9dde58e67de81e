/*
 * Models a template parameter such as T, together with the mask of its "of" constraint. Create
 * builds an unconstrained instance, and BindOfType then resolves the constraint text through the
 * given context and overwrites OfType in place. Transfer copies that mask into another context and
 * returns a new instance only when the mask changes. IsAssignableFrom records the argument mask as
 * T's binding, then runs the constraint check against the same binding through ref.
 */
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// Represents a type reference in a <c>class</c> or <c>function</c> template and reproduces them in context.
    /// </summary>
    /// <remarks>
    /// Unlike a <see cref="GenericQualifiedNameRef"/>, which represents the definition <c>of class&lt;T&gt;</c>,
    /// this represents the template type <c>T</c> where <c>T</c> can be replaced with a concrete type.
    /// Represents the definition <c>@template T of Foo</c>.
    /// </remarks>
    public sealed class TemplateArgumentTypeRef : ITemplateTypeRef, IEquatable<TemplateArgumentTypeRef>
    {
        public Name Name { get; }
        
        /// <summary>
        /// Only the constructor and BindOfType write this value. Equals compares it, but
        /// GetHashCode ignores it.
        /// </summary>
        public TypeRefMask OfType { get; private set; }
        
        public static TemplateArgumentTypeRef Create(Name name)
        {
            // A new parameter starts out unconstrained, with an any-type constraint.
            return new TemplateArgumentTypeRef(name, TypeRefMask.AnyType);
        }

        public static TemplateArgumentTypeRef Create(ITypeRefContext ctx, TypeAliasRef template, ICallSiteContext binding)
        {
            return Create(ctx, template.Name, template.TypeSpec, template.Naming, template.TypeContext, binding);
        }
        
        public static TemplateArgumentTypeRef Create(ITypeRefContext ctx, Name name, TypeSpec typeSpec, NamingContext naming, ITypeContext types, ICallSiteContext binding)
        {
            // The order matters: the instance is created first, then its constraint is resolved
            // and set on that same object.
            return Create(name).BindOfType(ctx, typeSpec, naming, types, binding);
        }

        internal TemplateArgumentTypeRef BindOfType(ITypeRefContext ctx, TypeSpec ofType, NamingContext naming, ITypeContext types, ICallSiteContext binding)
        {
            // If the constraint text equals the parameter's own name, as in "T of T", the
            // constraint becomes any-type instead of resolving T against itself.
            OfType = ofType.HasValue && ofType.Value != Name.Value // allow self references
                ? ctx.GetTypeMask(ofType.Value.AsSpan(), naming, types, binding, false)
                : TypeRefMask.AnyType;

            return this;
        }

        TemplateArgumentTypeRef(Name name, TypeRefMask ofType)
        {
            Name = name;
            OfType = ofType;
        }

        TemplateArgumentTypeRef WithOfType(TypeRefMask ofType)
        {
            // When the mask is unchanged, the existing instance is kept. This keeps reference
            // equality and avoids an allocation.
            return OfType == ofType
                ? this
                : new TemplateArgumentTypeRef(Name, ofType);
        }

        public QualifiedName QualifiedName => new QualifiedName(Name);

        public bool IsObject => false;
        public bool IsArray => false;
        public bool IsPrimitiveType => false;
        public bool IsLambda => false;
        public bool IsTemplateArgument => true;

        public KeyValuePair<TypeRefElementKey, TypeRefMask>[] ArrayItems => null;

        public TypeRefMask ElementType => default;

        TypeRefMask[] ITypeRef.TypeArguments => EmptyArray<TypeRefMask>.Instance;

        /// <summary>
        /// This is not a lambda, so there is no return type to report.
        /// </summary>
        public TypeRefMask LambdaReturnType => throw new InvalidOperationException();

        public PhpDataType TypeCode => PhpDataType.Unknown;

        public ITypeRef Transfer(ITypeRefContext source, ITypeRefContext target, int nested = 0)
        {
            // The nesting depth grows by one because the constraint is a mask nested inside this
            // type.
            return WithOfType(target.AddToContext(source, OfType, nested + 1));
        }

        public bool IsAssignableFrom(ITypeRefContext typeCtx, TypeRefMask tmask, IAstNode expression, object classGraphObj, ref TypeRefBinding binding)
        {
            // A void mask binds nothing and is still reported as assignable.
            if (!tmask.IsVoid)
            {
                binding.BindTemplateType(Name, typeCtx, tmask);

                // Binding the constraint can add further bindings, such as template types inside
                // OfType, to the same binding object.
                TypeRefHelpers.IsAssignableFrom(typeCtx, this.OfType, tmask, expression, classGraphObj, ref binding);
            }

            return true;
        }

        /// <summary>
        /// The hash uses the name alone, which stays consistent with Equals because equal instances
        /// always share a name.
        /// </summary>
        public override int GetHashCode() => Name.GetHashCode();
        public override bool Equals(object obj) => ReferenceEquals(this, obj) || Equals(obj as TemplateArgumentTypeRef);
        public bool Equals(ITypeRef other) => Equals(other as TemplateArgumentTypeRef);
        public bool Equals(TemplateArgumentTypeRef other) => other != null && other.Name == Name && other.OfType == OfType;
    }
}
