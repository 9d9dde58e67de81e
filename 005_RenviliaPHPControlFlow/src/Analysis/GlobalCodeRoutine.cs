/*
 * Presents a file's top-level statements as a routine with no signature, return type, type context
 * or scope, so the analysis used for functions can also walk global code. Its type-context
 * behaviour matches a free function's: self and parent are any type, and template variables are
 * looked up on the global code element itself.
 */
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.ControlFlow.Analysis
{
    /// <summary>
    /// Used to analyze global code (statements in global scope).
    /// </summary>
    internal sealed class GlobalCodeRoutine : IRoutine, ITypeContext
    {
        private readonly Syntax.Ast.GlobalCode _code;

        public GlobalCodeRoutine(Syntax.Ast.GlobalCode code)
        {
            _code = code;
        }

        public Syntax.Ast.LangElement Element => _code;

        public Syntax.Ast.TypeDecl ?TypeCtx => null;

        public Syntax.QualifiedName ?NewScope => default;

        /// <summary>
        /// Global code declares no parameters, so the default signature value is returned.
        /// </summary>
        public Syntax.Ast.Signature Signature => default;

        public Syntax.Ast.Statement[] Body => _code.Statements;

        /// <summary>
        /// The body spans the whole source text, starting at offset 0 and running for the text
        /// length held by the line-break table. For example, a 120-character file gives a span
        /// covering offsets 0 to 120.
        /// </summary>
        public Text.Span BodySpan => new Text.Span(0, SourceUnit.LineBreaks.TextLength);

        public Syntax.Ast.TypeRef ?ReturnType => null;

        /// <summary>
        /// No name token exists in the source, so the special global-code name is paired with an
        /// invalid span.
        /// </summary>
        public Syntax.QualifiedNameRef Name => new Syntax.QualifiedNameRef(Text.Span.Invalid, NameUtils.SpecialNames.globalcode);

        /// <summary>
        /// No namespace is passed, so the naming context comes from the source unit alone.
        /// </summary>
        public Syntax.NamingContext NamingCtx => NameUtils.GetNamingContext(null, SourceUnit);

        public Syntax.SourceUnit SourceUnit => _code.ContainingSourceUnit;

        #region ITypeContext

        TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext ctx) => TypeRefMask.AnyType;

        TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext ctx) => TypeRefMask.AnyType;

        bool ITypeContext.TryGetTypeArgument(ITypeRefContext ctx, Syntax.Name name, ICallSiteContext ?binding, out TypeRefMask tmask)
        {
            if (TypeRef.Helpers.TemplateTypeHelpers.TryGetTemplateVar(Element, name, out var type))
            {
                TypeAliasRef alias = TypeAliasRef.Create(type.Tag, NamingCtx, this);
                // Imported aliases go through the attached project's tables, or through null
                // tables when there is no project.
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
