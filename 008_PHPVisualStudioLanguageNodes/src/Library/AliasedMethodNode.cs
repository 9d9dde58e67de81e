/*
 * Wraps an existing method node so it can appear under another name, visibility, return type or
 * owning type, as when a trait method is aliased or injected into a class. Most members forward to
 * the wrapped method; only the name, member attributes, owning type and return type can be
 * overridden. When both a new containing type and a trait node are given, return type hints are
 * bound through a nested type context. That context sends self and parent to the containing type
 * and looks up template names on the trait method first, then on the trait. A second nested
 * context also serves as the call site, binding trait template names to explicit type arguments
 * before falling back to an original binding.
 */
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    ///<summary>Represents an instance of a possibly renamed method.</summary>
    [DebuggerDisplay("function {MemberOf,nq}::{Name,nq}")]
    internal partial class AliasedMethodNode : BaseNode, IMethodNode, IAliasedNode
    {
        /// <summary>
        /// The wrapped method, which nearly every member delegates to.
        /// </summary>
        protected readonly IMethodNode _method;
        private readonly ITypeNode _new_containingType;
        private readonly QualifiedName? _new_return;
        private readonly QualifiedName? _new_memberOf;

        // Trait injection info:
        private readonly QualifiedNameSpec _trait_typeName;
        private readonly NamingContext _trait_typeNameNaming;   // only when _trait_typeName is alias
        private readonly ITypeNode _trait_typeNode; // trait node

        /// <summary>
        /// Only method and newName are required, and any override left null makes the matching
        /// member fall back to the wrapped method. The scope comes from the method only when it
        /// derives from BaseNode; otherwise null reaches the base constructor.
        /// </summary>
        public AliasedMethodNode(IMethodNode method, string newName,
            PhpMemberAttributes? newMemberAttributes = null,
            QualifiedName? newReturn = null,
            ITypeNode newContainingType = null,
            // info
            ITypeNode traitTypeNode = null,
            QualifiedNameSpec traitTypeName = default,
            NamingContext traitTypeNameNaming = null,
            QualifiedName? newMemberOf = null)
            : base((method as BaseNode)?.Scope)
        {
            _method = method;
            _new_return = newReturn;
            _new_memberOf = newMemberOf;
            _new_containingType = newContainingType;
            _trait_typeNode = traitTypeNode;
            _trait_typeName = traitTypeName;
            _trait_typeNameNaming = traitTypeNameNaming;

            this.Name = newName;
            // The new attributes are OR-ed with the method's non-visibility flags, so the method's
            // own visibility bits are dropped. For example, new Private with a method of
            // Public|Static gives Private|Static.
            this.MemberAttributes = (newMemberAttributes != null)
                ? newMemberAttributes.GetValueOrDefault() | (method.MemberAttributes & ~PhpMemberAttributes.VisibilityMask)   // visibility from the new, aliased version
                : method.MemberAttributes;
        }

        INode IAliasedNode.Original => _method;

        /// <summary>
        /// Only the wrapped method is hashed, so two aliases of one method under different names
        /// get the same hash.
        /// </summary>
        public override int GetHashCode() => _method.GetHashCode();

        public override INodeSpan NodeSpan => (_method as INodeWithSpan)?.NodeSpan;

        public override string Name { get; }

        /// <summary>
        /// Built from the alias name alone, so it carries no namespace part.
        /// </summary>
        public QualifiedName QualifiedName => new QualifiedName(new Name(Name));

        public override string Summary => _method.Summary;

        /// <summary>
        /// Yields true only when the wrapped method implements IHasSummary and reports a non-null
        /// summary; otherwise summary is null and the result is false.
        /// </summary>
        public override bool TryGetSummary(out string summary)
            => (summary = (_method as IHasSummary)?.TryGetSummary(out var s) == true ? s : null) != null;

        public override NodeKind Kind => _method.Kind;

        public virtual TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.All)
        {
            // A replacement return name answers every hint kind except Complete, which always goes
            // to the wrapped method.
            if (kind != TypeHintKind.Complete && _new_return != null)
            {
                return new TypeHintValue(_new_return.GetValueOrDefault().ToString(), null, null);
            }

            var result = _method.GetReturnType(kind);
            // Only for trait methods injected into a class: the hint is rebound so that self,
            // parent and template names resolve against the new class and the trait.
            if (result.HasValue && _new_containingType != null && _trait_typeNode != null)
            {
                // only if a trait method is used and inlined into the containing type (1 per trait alias)
                result = result.With(new TraitMemberTypeContext(_new_containingType, _trait_typeNode, _method));
            }
            return result;
        }

        public string ReturnSummary => _method.ReturnSummary;

        public virtual string GetParameterName(int index) => _method.GetParameterName(index);

        public virtual TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.All) => _method.GetParameterType(index, kind);

        public virtual string GetParameterSummary(int index) => _method.GetParameterSummary(index);

        public virtual string GetParameterInitValue(int index) => _method.GetParameterInitValue(index);

        public virtual TypeRefMask GetReturnType(ITypeRefContext ctx, ICallSiteContext binding, ref AnalysisContext state)
        {
            // Unlike the hint overload, a replacement return type applies here unconditionally,
            // and the binding is not consulted.
            if (_new_return != null)
            {
                return ctx.GetTypeMask(_new_return.GetValueOrDefault());
            }

            // The binding goes through TransferBindingContext before reaching the wrapped method,
            // as it does for expected parameter types.
            return _method.GetReturnType(ctx, TransferBindingContext(binding), ref state);
        }

        public TypeAliasRef[] TypeArguments => _method.TypeArguments;

        public bool ReturnsStatic => _method.ReturnsStatic;

        public bool ReturnsByRef => _method.ReturnsByRef;

        public NoReturnFlags NoReturnFlags => _method.NoReturnFlags;

        public bool? IsPure => _method.IsPure;

        public virtual int ParamsCount => _method.ParamsCount;

        public virtual int RequiredParamsCount => _method.RequiredParamsCount;

        public virtual bool TryGetParamByName(string name, out int index) => _method.TryGetParamByName(name, out index);

        public virtual TypeRefMask GetExpectedParamType(ITypeRefContext ctx, int index, ICallSiteContext binding) => _method.GetExpectedParamType(ctx, index, TransferBindingContext(binding));

        public virtual bool IsParamByRef(int index) => _method.IsParamByRef(index);

        public virtual bool IsParamVariadic(int index) => _method.IsParamVariadic(index);

        public PhpMemberAttributes MemberAttributes { get; }

        public Name MemberName => new Name(this.Name);

        public QualifiedName MemberOf => _new_memberOf ?? ((_new_containingType != null)
            ? _new_containingType.QualifiedName // injected into new type
            : _method.MemberOf);                // inherited/native methods; a given new MemberOf wins

        /// <summary>
        /// Type context traversal for type argument binding.
        /// </summary>
        private class TraitMemberTypeContext : ITypeContext
        {
            protected readonly ITypeNode _containingType;
            protected readonly ITypeNode _trait_typeNode;
            protected readonly IMethodNode _trait_methodNode; // original trait method that's been injected into the new class

            /// <summary>
            /// All three arguments are required; a null throws ArgumentNullException.
            /// </summary>
            public TraitMemberTypeContext(ITypeNode containingType, ITypeNode traitTypeNode, IMethodNode trait_methodNode)
            {
                _containingType = containingType ?? throw new ArgumentNullException(nameof(containingType));
                _trait_typeNode = traitTypeNode ?? throw new ArgumentNullException(nameof(traitTypeNode));
                _trait_methodNode = trait_methodNode ?? throw new ArgumentNullException(nameof(trait_methodNode));
            }

            /// <summary>
            /// Parent and self resolve against the class that received the trait, not the trait
            /// itself.
            /// </summary>
            public TypeRefMask GetParentTypeRef(ITypeRefContext ctx) => _containingType.GetParentTypeRef(ctx);

            public TypeRefMask GetSelfTypeRef(ITypeRefContext ctx) => _containingType.GetSelfTypeRef(ctx);

            public virtual bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
            {
                // look on trait method type args:
                if (_trait_methodNode is ITypeContext tc)
                {
                    // When the trait method can resolve type arguments itself, its answer is final
                    // even if false, and the trait is never asked.
                    return tc.TryGetTypeArgument(ctx, name, binding, out tmask);
                }
                else
                {
                    // if the method declares the type argument, resolve it as a template argument:
                    var type_args = _trait_methodNode.TypeArguments;
                    // The first declared argument whose name matches becomes an unbound template
                    // argument mask in ctx.
                    for (int i = 0; i < type_args.Length; i++)
                    {
                        if (type_args[i].Name.Equals(name))
                        {
                            tmask = ctx.GetTypeMask(TemplateArgumentTypeRef.Create(type_args[i].Name));
                            return true;
                        }
                    }
                }

                // else trait (might be nested trait alias):
                return _trait_typeNode.TryGetTypeArgument(ctx, name, binding, out tmask);
            }
        }

        /// <summary>
        /// Transferring the calling context.
        /// </summary>
        private sealed class TraitMemberCallContext : TraitMemberTypeContext, ICallSiteContext
        {
            private readonly TypeRefMask[] _trait_typeArgs; // type arguments for the template args in `_trait_methodNode` (or nested trait aliases)
            private readonly ITypeRefContext _trait_typeArgs_ctx;
            private readonly ICallSiteContext _original_binding;

            public TraitMemberCallContext(ITypeNode containingType, ITypeNode traitTypeNode, TypeRefMask[] traitTypeArgs, ITypeRefContext tctx,
                IMethodNode trait_methodNode, ICallSiteContext original_binding)
                : base(containingType, traitTypeNode, trait_methodNode)
            {
                _trait_typeArgs = traitTypeArgs;
                _trait_typeArgs_ctx = tctx;
                _original_binding = original_binding;
            }

            /// <summary>
            /// Looks only at the trait's declared type arguments, matching by name and using the
            /// same position in the explicit argument array.
            /// </summary>
            public bool TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
            {
                // if bind to trait type:
                var type_args = _trait_typeNode.TypeArguments;
                for (int i = 0; i < type_args.Length; i++)
                    if (type_args[i].Name.Equals(tname))
                    {
                        // With fewer explicit arguments than declared, for example two declared
                        // (T, U) and one mask given, asking for U stops here and falls back to the
                        // original binding.
                        if (i >= _trait_typeArgs.Length) break; // continue with original binding

                        // The mask was built in another type context, so it is copied into ctx
                        // before being returned.
                        tmask = ctx.AddToContext(_trait_typeArgs_ctx, _trait_typeArgs[i]);
                        return true;
                    }

                if (_original_binding != null)
                {
                    return _original_binding.TryBindTemplateType(tname, ctx, out tmask);
                }
                else
                {
                    // With no original binding, an unbound name reports AnyType and false.
                    tmask = TypeRefMask.AnyType;
                    return false;
                }
            }

            public TypeRefMask GetCallingTypeRef(ITypeRefContext ctx, TypeRefMask[] typeArgs = null)
            {
                // Without an original binding the calling type is unknown, so AnyType is returned.
                if (_original_binding == null)
                    return TypeRefMask.AnyType;

                return _original_binding.GetCallingTypeRef(ctx, typeArgs);
            }

            /// <summary>
            /// Depends only on the containing type, so contexts for different traits injected into
            /// the same class hash alike.
            /// </summary>
            public override int GetHashCode() => _containingType.GetHashCode() ^ 456;
        }
    }
}
