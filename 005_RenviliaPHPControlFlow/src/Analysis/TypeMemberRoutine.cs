/*
 * Abstract base for routines that belong to a type declaration. Subclasses supply the element,
 * signature, body, span, return type and name. The base derives the type context from the
 * element's containing type and builds the naming context from that type. As a type context it
 * resolves self, parent and template arguments. Parent can take generic arguments from an
 * `@extends` PHPDoc tag, and traits resolve their parent through the type-ref context. Unlike the
 * other routines, it forwards the call-site binding when resolving template aliases.
 */
using System;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    internal abstract class TypeMemberRoutine : IRoutine, ITypeContext
    {
        public abstract Syntax.Ast.LangElement Element { get; }

        public Syntax.Ast.TypeDecl TypeCtx => Element.ContainingType;

        public QualifiedName ?NewScope => default;

        public abstract Syntax.Ast.Signature Signature { get; }

        public abstract Syntax.Ast.Statement[] Body { get; }

        public abstract Text.Span BodySpan { get; }

        public abstract Syntax.Ast.TypeRef ?ReturnType { get; }

        public abstract Syntax.QualifiedNameRef Name { get; }

        public NamingContext NamingCtx => NameUtils.GetNamingContext(TypeCtx);

        public SourceUnit SourceUnit => Element.ContainingSourceUnit;

        #region ITypeContext

        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx)
        {
            // Inside a trait, self stays any type instead of naming the trait.
            if (TypeCtx is { } tdecl && !tdecl.MemberAttributes.IsTrait())
            {
                return ctx.GetTypeMask(tdecl.QualifiedName, this);
            }

            return TypeRefMask.AnyType;
        }

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx)
        {
            if (TypeCtx is { } tdecl)
            {
                if (tdecl.BaseClass != null)
                {
                    // trying to resolve `@extends BaseClass<Dog>` with the declared base class name
                    var extends = PHPDoc.GetExtendsTag(tdecl.PHPDoc);
                    // For an `@extends` tag with a non-empty type name, such as `@extends
                    // Animal<Dog>` on a class declared to extend Animal, the tag is qualified in
                    // this naming context and passed through ReplaceParent with the declared base
                    // class name. If that yields a type spec, its text is parsed so the type
                    // arguments are kept. Otherwise only the bare base class name is resolved.
                    if (extends is { TypeName: { Length: > 0 } } && NameUtils
                        .MakeQualifiedNameSpec(extends.TypeName, NamingCtx)
                        .ReplaceParent(tdecl.BaseClass.ClassName) is { TypeSpec: { } } tmaskspec)
                    {
                        return ctx.GetTypeMask(tmaskspec.TypeSpec.Value.AsSpan(), NamingCtx, this, null);
                    }
                    else
                    {
                        return ctx.GetTypeMask(tdecl.BaseClass.ClassName, this);
                    }
                }
                else if (tdecl.MemberAttributes.IsTrait())
                {
                    // A trait has no declared base class, so its parent mask is obtained from the
                    // type-ref context.
                    return ctx.ResolveTraitParentTypeMask(tdecl);
                }
            }

            // With no type context, or a type that neither extends a class nor is a trait, the
            // default mask is returned rather than any type.
            return default;
        }

        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext ?binding, out TypeRefMask tmask)
        {
            if (TypeRef.Helpers.TemplateTypeHelpers.TryGetTemplateVar(Element, name, out var type))
            {
                TypeAliasRef alias = TypeAliasRef.Create(type.Tag, NamingCtx, this);
                // The binding is forwarded here so that template aliases can be resolved against
                // the call site.
                tmask = alias.IsImportedType
                    ? ctx.GetImportedTypeMask(SourceUnit.PropertyCollection.GetProperty<PHP.Nodes.Project.IProject>()?.Tables, alias, binding)
                    : ctx.GetTypeMask(alias, binding);
                return true;
            }

            tmask = default;
            return false;
        }

        #endregion
    }
}
