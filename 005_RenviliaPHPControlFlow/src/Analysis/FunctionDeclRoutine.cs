/*
 * Adapts a function declaration to the routine and type-context interfaces so that the same
 * analysis can run on its body, signature and return type as on any other routine. Every routine
 * member reads straight from the wrapped declaration. A free function has no type context and
 * opens no new scope. As a type context, self and parent are unconstrained, and template type
 * arguments come only from template variables declared on the function element.
 */
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    internal sealed class FunctionDeclRoutine : IRoutine, ITypeContext
    {
        readonly FunctionDecl _code;

        public FunctionDeclRoutine(FunctionDecl code)
        {
            _code = code;
        }

        public LangElement Element => _code;

        public TypeDecl ?TypeCtx => null;

        public QualifiedName ?NewScope => default;

        public Signature Signature => _code.Signature;

        public Statement[] Body => _code.Body.Statements;

        public Text.Span BodySpan => _code.Body.Span;

        public Syntax.Ast.TypeRef ?ReturnType => _code.ReturnType;

        /// <summary>
        /// The name keeps the span of the name token, and its text is the simple name qualified
        /// with the containing namespace.
        /// </summary>
        public QualifiedNameRef Name => new QualifiedNameRef(_code.Name.Span, NameUtils.MakeQualifiedName(_code.Name.Name, _code.ContainingNamespace));

        public Syntax.NamingContext NamingCtx => NameUtils.GetNamingContext(_code.ContainingNamespace, SourceUnit);

        public SourceUnit SourceUnit => _code.ContainingSourceUnit;

        #region ITypeContext

        /// <summary>
        /// There is no enclosing class, so self and parent both resolve to any type.
        /// </summary>
        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx) => TypeRefMask.AnyType;

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx) => TypeRefMask.AnyType;

        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Name name, ICallSiteContext ?binding, out TypeRefMask tmask)
        {
            if (TypeRef.Helpers.TemplateTypeHelpers.TryGetTemplateVar(Element, name, out var type))
            {
                TypeAliasRef alias = TypeAliasRef.Create(type.Tag, NamingCtx, this);
                // Imported aliases are resolved against the tables of the project found in the
                // source unit's properties, and null tables are passed when no project is
                // attached. The call-site binding is not forwarded; null is passed in both
                // branches.
                tmask = alias.IsImportedType
                    ? ctx.GetImportedTypeMask(SourceUnit.PropertyCollection.GetProperty<PHP.Nodes.Project.IProject>()?.Tables, alias, null)
                    : ctx.GetTypeMask(alias, null);
                return true;
            }

            tmask = default;
            return false;
        }

        #endregion
    }
}
