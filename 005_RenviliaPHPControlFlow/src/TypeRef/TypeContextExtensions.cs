using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// Creates the <see cref="ITypeContext"/> in which type names are resolved.
    /// </summary>
    public static class TypeContextExtensions
    {
        /// <summary>
        /// Context outside of any class: <c>self</c> and <c>parent</c> are any type, no template types.
        /// </summary>
        public static readonly ITypeContext EmptyTypeContext = new EmptyContext();

        /// <summary>
        /// The type node resolves its own names; <c>null</c> gives <see cref="EmptyTypeContext"/>.
        /// </summary>
        public static ITypeContext Create(ITypeNode type) => type ?? EmptyTypeContext;

        /// <summary>
        /// Context of a syntax element: the class it is declared in, and the template types of the
        /// PHPDoc around it (class, routine, file). <c>null</c> gives <see cref="EmptyTypeContext"/>.
        /// </summary>
        public static ITypeContext Create(this ILangElement element) => element != null ? new ElementContext(element) : EmptyTypeContext;

        sealed class EmptyContext : ITypeContext
        {
            public TypeRefMask GetSelfTypeRef(ITypeRefContext ctx) => TypeRefMask.AnyType;

            public TypeRefMask GetParentTypeRef(ITypeRefContext ctx) => TypeRefMask.AnyType;

            public bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
            {
                tmask = default;
                return false;
            }
        }

        sealed class ElementContext : ITypeContext
        {
            readonly ILangElement _element;

            /// <summary>
            /// The class the element is declared in, or <c>null</c>.
            /// </summary>
            readonly TypeDecl _type;

            public ElementContext(ILangElement element)
            {
                _element = element;

                for (var e = element; e != null; e = e.ContainingElement)
                {
                    if (e is TypeDecl type)
                    {
                        _type = type;
                        break;
                    }
                }
            }

            /// <summary>
            /// In a trait, <c>self</c> is the class that uses it, which is not known here.
            /// </summary>
            public TypeRefMask GetSelfTypeRef(ITypeRefContext ctx)
                => _type != null && !_type.MemberAttributes.IsTrait()
                    ? ctx.GetTypeMask(_type.QualifiedName)
                    : TypeRefMask.AnyType;

            public TypeRefMask GetParentTypeRef(ITypeRefContext ctx)
                => _type?.BaseClass != null
                    ? ctx.GetTypeMask(_type.BaseClass.ClassName)
                    : TypeRefMask.AnyType;

            /// <summary>
            /// A template type bound at the call site wins over its declaration.
            /// </summary>
            public bool TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
            {
                if (TemplateTypeHelpers.TryGetTemplateVar(_element, name, out var template))
                {
                    if (binding != null && binding.TryBindTemplateType(name, ctx, out tmask))
                    {
                        return true;
                    }

                    var talias = TypeAliasRef.Create(template.Tag, (template.Scope ?? _element).GetNamingContext(), this);
                    tmask = ctx.GetTypeMask(talias, binding);
                    return true;
                }

                tmask = default;
                return false;
            }
        }
    }
}
