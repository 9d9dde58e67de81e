/*
 * Represents a member a class gets from a trait, presenting it as a member of the using class
 * while taking its name, attributes, kind, summary and source span from the wrapped trait member.
 * Subclasses supply the wrapped member and the original node. For calls, TransferBindingContext
 * builds a call context that resolves the trait's template parameters from type arguments written
 * where the trait is used, then from the trait's declared defaults, and passes the calling type on
 * to the caller's binding.
 */
using System;
using Renvilia.PHP.ControlFlow.TypeRef;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.TypeRef;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    abstract class AliasedMemberNode : BaseNode, IAliasedNode, ITableTypeMember
    {
        protected readonly ITypeNode _new_containingType;
        protected readonly ITypeNode _trait_typeNode;
        /// <summary>
        /// The trait name as written in the use clause, possibly with type arguments; it is
        /// resolved with the naming context in the next field.
        /// </summary>
        protected readonly QualifiedNameSpec _trait_typeName;
        protected readonly NamingContext _trait_typeNameNaming;

        /// <summary>
        /// Resolves self and parent against the using class, while template names are looked up in
        /// the trait member, then its declared type arguments, then the trait type.
        /// </summary>
        protected class TraitMemberTypeContext : ITypeContext
        {
            protected readonly ITypeNode _containingType;
            protected readonly ITypeNode _trait_typeNode;
            protected readonly ITableTypeMember _trait_memberNode;

            public TraitMemberTypeContext(ITypeNode containingType, ITypeNode traitTypeNode, ITableTypeMember trait_memberNode)
            {
                _containingType = containingType ?? throw new ArgumentNullException(nameof(containingType));
                _trait_typeNode = traitTypeNode ?? throw new ArgumentNullException(nameof(traitTypeNode));
                _trait_memberNode = trait_memberNode ?? throw new ArgumentNullException(nameof(trait_memberNode));
            }

            public TypeRefMask GetParentTypeRef(ITypeRefContext ctx) => _containingType.GetParentTypeRef(ctx);
            public TypeRefMask GetSelfTypeRef(ITypeRefContext ctx) => _containingType.GetSelfTypeRef(ctx);

            public virtual bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext callSiteContext, out TypeRefMask tref)
            {
                // try local first
                if (_trait_memberNode is ITypeContext tc)
                {
                    // When the member is itself a type context, its answer is final, even a
                    // failure; the later steps are not tried.
                    return tc.TryGetTypeArgument(ctx, name, callSiteContext, out tref);
                }

                // explicit fields only
                if (_trait_memberNode is ITableWithTypeArguments twa)
                {
                    var args = twa.TypeArguments;
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i].Name.Equals(name))
                        {
                            // A matching member type argument resolves to a template reference of
                            // that name, left unbound here.
                            tref = ctx.GetTypeMask(TemplateArgumentTypeRef.Create(args[i].Name));
                            return true;
                        }
                    }
                }

                return _trait_typeNode.TryGetTypeArgument(ctx, name, callSiteContext, out tref);
            }
        }

        protected sealed class TraitMemberCallContext : TraitMemberTypeContext, ICallSiteContext
        {
            readonly TypeRefMask[] _trait_typeArgs;
            readonly ITypeRefContext _trait_typeArgs_ctx;
            readonly ICallSiteContext _original_binding;

            public TraitMemberCallContext(ITypeNode containingType, ITypeNode traitTypeNode, TypeRefMask[] typeargs, ITypeRefContext typeargs_ctx, ITableTypeMember trait_memberNode, ICallSiteContext original_binding)
                : base(containingType, traitTypeNode, trait_memberNode)
            {
                this._trait_typeArgs = typeargs;
                this._trait_typeArgs_ctx = typeargs_ctx;
                this._original_binding = original_binding;
            }

            public bool TryBindTemplateType(Name name, ITypeRefContext ctx, out TypeRefMask tref)
            {
                // Binding is by position: the i-th template parameter of the trait takes the i-th
                // type argument from the use site. Example: trait T<K, V> used as T<int> binds K
                // to int; V, having no argument, uses its declared type spec with this context as
                // binding, or any type without one.
                var traitArgs = _trait_typeNode.TypeArguments;
                var i = Array.FindIndex(traitArgs, a => a.Name.Equals(name));
                if (i >= 0)
                {
                    var alias = traitArgs[i];
                    if (i < _trait_typeArgs.Length)
                    {
                        // The argument mask belongs to the context it was built in, so it is added
                        // into ctx before being returned.
                        tref = ctx.AddToContext(_trait_typeArgs_ctx, _trait_typeArgs[i]);
                    }
                    else if (alias.TypeSpec.HasValue)
                    {
                        tref = ctx.GetTypeMask(alias.TypeSpec.Value.AsSpan(), alias.Naming, alias.TypeContext, binding: this);
                    }
                    else
                    {
                        tref = TypeRefMask.AnyType;
                    }
                    return true;
                }
                else
                {
                    tref = TypeRefMask.AnyType;
                    // Names the trait does not declare return false with any type, so the caller
                    // can try other bindings.
                    return false;
                }
            }

            public TypeRefMask GetCallingTypeRef(ITypeRefContext ctx, TypeRefMask[] typeargs = null)
            {
                // Without an original binding the calling type is unknown, so any type is
                // reported.
                if (_original_binding == null) return TypeRefMask.AnyType;

                return _original_binding.GetCallingTypeRef(ctx, typeargs);
            }

            /// <summary>
            /// The hash depends only on the using class, so call contexts for the same class share
            /// one hash.
            /// </summary>
            public override int GetHashCode() => _containingType.GetHashCode() ^ 456;
        }

        /// <summary>
        /// The scope is taken from the containing type when it is a BaseNode, and is null
        /// otherwise.
        /// </summary>
        public AliasedMemberNode(
            ITypeNode containingType, ITypeNode traitTypeNode, QualifiedNameSpec traitTypeName, NamingContext traitTypeNameNaming
            )
            : base((containingType as BaseNode)?.Scope)
        {
            this._new_containingType = containingType;
            this._trait_typeNode = traitTypeNode;
            this._trait_typeName = traitTypeName;
            this._trait_typeNameNaming = traitTypeNameNaming;
        }

        /// <summary>
        /// Gets the binding to call the trait member with: template arguments of the trait are bound to the type arguments written
        /// where the trait is used (<c>@use Trait&lt;A&gt;</c>), the rest falls back to <paramref name="binding"/>.
        /// </summary>
        protected ICallSiteContext TransferBindingContext(ICallSiteContext binding) =>
            TransferBindingContext(_new_containingType, _trait_typeNode, _trait_typeName, _trait_typeNameNaming, Member, binding);

        internal static ICallSiteContext TransferBindingContext(ITypeNode containingType, ITypeNode traitTypeNode, QualifiedNameSpec traitTypeName, NamingContext traitTypeNameNaming, ITableTypeMember member, ICallSiteContext binding)
        {
            // With either node missing nothing can be bound, so the caller's binding is returned
            // unchanged.
            if (containingType == null || traitTypeNode == null)
            {
                return binding;
            }

            var ctx = new TypeRefContext();
            var typeargs = TypeRefMask.EmptyArray;
            // Type arguments are read only when the use clause has a type spec; the first object
            // type in the resolved mask supplies them, and if it has none the empty array stays,
            // leaving every template parameter to its default.
            if (traitTypeName.TypeSpec.HasValue)
            {
                var mask = ctx.GetTypeMask(traitTypeName, traitTypeNameNaming, containingType, binding);
                foreach (var t in ((ITypeRefContext)ctx).GetObjectTypes(mask))
                {
                    typeargs = t.TypeArguments ?? typeargs;
                    break;
                }
            }

            return new TraitMemberCallContext(containingType, traitTypeNode, typeargs, ctx, member, binding);
        }

        protected abstract ITableTypeMember Member { get; }

        /// <summary>
        /// Hashes as the original node, so the alias shares the hash of the member it wraps.
        /// </summary>
        public override int GetHashCode() => Original.GetHashCode();

        public override sealed INodeSpan NodeSpan => Helpers.NodeHelpers.TryGetNodeSpan(Original, out var span) ? span : null;

        /// <summary>
        /// The alias reports the using class as its owner; without one it falls back to the trait
        /// member's owner.
        /// </summary>
        public QualifiedName MemberOf => _new_containingType != null ? _new_containingType.QualifiedName : Member.MemberOf;

        public abstract INode Original { get; }

        public override string Name => Member.MemberName.Value;

        public override NodeKind Kind => Original.Kind;

        public virtual PhpMemberAttributes MemberAttributes => Member.MemberAttributes;

        public virtual Name MemberName => Member.MemberName;

        public override string Summary { get { TryGetSummary(out var s); return s; } }

        /// <summary>
        /// A node without its own summary lookup counts as having a summary only when its Summary
        /// text is non-empty.
        /// </summary>
        public override sealed bool TryGetSummary(out string s)
        {
            if (Original is IHasSummary has_summary)
            {
                return has_summary.TryGetSummary(out s);
            }
            else
            {
                s = Original.Summary;
                return !string.IsNullOrEmpty(s);
            }
        }
    }
}
