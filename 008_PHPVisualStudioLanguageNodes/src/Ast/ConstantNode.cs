using System;
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;
using TypeRefMask = Renvilia.PHP.Nodes.TypeRef.TypeRefMask;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Represents a constant node.
    /// </summary>
    public class ConstantNode : BaseAstNode, IConstantNode, ISerializableModel<ConstantOrProperty>
    {
        /// <summary>
        /// Gets the constant element.
        /// </summary>
        public override LangElement Element { get; }

        /// <summary>
        /// AST type reference, can be <c>null</c>.
        /// </summary>
        public virtual Renvilia.PHP.Syntax.Ast.TypeRef? Type => null;

        /// <summary>
        /// The initializer expression, can be <c>null</c> in case of abstract constant.
        /// </summary>
        public Expression? Initializer { get; }

        /// <summary>
        /// Constant name. Could be qualified name.
        /// </summary>
        private QualifiedNameRef ConstantName { get; }

        /// <summary>
        /// Provides context for type analysis and <see cref="IType"/> resolution.
        /// </summary>
        protected ITypeContext TypeContext => TypeContextExtensions.Create(this.Scope as ITypeNode);

        /// <summary>
        /// Create new instance of <see cref="ConstantNode"/>.
        /// </summary>
        /// <param name="element">Element declaring the constant</param>
        /// <param name="name">Constant name. Can be qualified.</param>
        /// <param name="initializer">Constant initializer expression.</param>
        /// <param name="phpdoc">PHPDoc associated with the constant.</param>
        /// <param name="scope">Containing scope.</param>
        public ConstantNode(LangElement element, QualifiedNameRef name, Expression initializer, IDocBlock phpdoc, BaseAstNode scope)
            : base(scope)
        {
            this.Element = element;
            this.ConstantName = name;
            this.Initializer = initializer;
            // Assigning the get-only override lets the doc block come from the caller instead of
            // being looked up from the element.
            this.PHPDocBlock = phpdoc;
        }

        /// <summary>
        /// Creates an array of constants.
        /// </summary>
        /// <param name="decls">Array of constant declarations.</param>
        /// <param name="root">Root node of the constants.</param>
        /// <returns>Array of created constant nodes.</returns>
        internal static ConstantNode[] CreateArray(ConstantDeclarationInfo[] decls, GlobalCodeNode root)
        {
            // Null and empty input share one empty array instance rather than allocating.
            if (decls == null || decls.Length == 0)
            {
                return EmptyArray<ConstantNode>.Instance;
            }

            var result = new ValueList<ConstantNode>(decls.Length);
            for (var i = 0; i < decls.Length; i++)
            {
                var decl = decls[i];
                // Declarations that fail to resolve are skipped, so the result can be shorter than
                // decls.
                if (decl.TryResolveConstant(out var name, out var expr, out var phpdoc))
                {
                    result.Add(new ConstantNode(decl.Element, name, expr, phpdoc, root));
                }
            }

            return result.ToArray();
        }

        #region INode

        /// <summary>
        /// Gets the node's name.
        /// </summary>
        public override string Name => ConstantName.ToString();

        #endregion

        #region Renvilia.PHP.Nodes.Tables.ITableWithQualifiedName

        /// <summary>
        /// Qualified name of the constant.
        /// </summary>
        public virtual QualifiedName QualifiedName => ConstantName.QualifiedName;

        #endregion

        #region INodeWithNavigationMode

        /// <inheritdoc />
        public override NodeKind Kind => NodeKind.Constant;

        #endregion

        #region INodeWithNavigationMode

        /// <inheritdoc />
        public override bool IsCaseSensitive => false;

        #endregion

        #region IConstant

        /// <inheritdoc />
        public override IDocBlock? PHPDocBlock { get; }

        /// <summary>
        /// Helper method that tries to resolve the constant type.
        /// </summary>
        protected virtual bool TryAnalyseType(out TypeRefContext ctx, out TypeRefMask tmask)
        {
            // initializer type can be analyzed to get more details
            if (Initializer != null && (TypeRefMask)Initializer.TypeInfoValue != default)
            {
                // type mask is known already, find out context
                var routine = Initializer.GetContainingRoutine();
                // The initializer's type mask is trusted only once analysis of its containing
                // routine is no longer pending; earlier values may be incomplete.
                if (routine != null && !Project.Analysis.IsPendingAnalysis(routine))   // analysis finished
                {
                    var locals = routine.GetLocalsTable();
                    if (locals != null)
                    {
                        // The mask is only meaningful together with the locals' type context it
                        // was computed in, so both are returned as a pair.
                        ctx = locals.TypeRefContext;
                        tmask = (TypeRefMask)Initializer.TypeInfoValue;
                        return true;
                    }
                }
            }

            ctx = null;
            tmask = 0;
            return false;
        }

        /// <inheritdoc/>
        public virtual string KnownType
        {
            get
            {
                // An explicit PHPDoc type takes priority over the declared type, which in turn
                // takes priority over anything inferred from the initializer.
                if (PHPDocBlock is { } phpdoc)
                {
                    if (phpdoc.GetElementOfType<TypeVarDescTag>() is { } tag)
                    {
                        return TranslatePHPDocTypeNames(tag.TypeName);
                    }
                }
                
                if (Type != null) return Type.ToString();

                if (Initializer != null)
                {
                    // resolve type name of "new classname", "static::classconst"
                    var tname = Initializer.GetExpressionTypeName();
                    if (tname != null)
                    {
                        return tname;
                    }

                    // analyse the value
                    if (TryAnalyseType(out var ctx, out var tmask))
                    {
                        // Analysis is the last resort, used only when the expression names no type
                        // directly.
                        return ctx.ToString(tmask);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The known value of this constant.
        /// </summary>
        public string KnownValue => AstHelpers.ToString(Initializer);

        /// <summary>
        /// Helper method that tries to resolve the constant type.
        /// </summary>
        protected virtual TypeRefMask GetTypeInternal(ITypeRefContext ctx, ICallSiteContext binding)
        {
            // Keep this order the same as in KnownType so the displayed type and the computed type
            // mask agree.
            if (PHPDocBlock is { } phpdoc)
            {
                if (phpdoc.GetElementOfType<TypeVarDescTag>() is { TypeName: not null } tag)
                {
                    return ctx.GetTypeMask(tag.TypeName, phpdoc.GetNamingContext(), TypeContext, binding);
                }
            }

            if (Type != null)
            {
                return ctx.GetTypeMask(Type, TypeContext, binding);
            }

            if (Initializer != null)
            {
                // "static::classconstant"
                var mask = Initializer.GetExpressionType(ctx, TypeContext);
                // "Any" or "void" means the expression told us nothing, so fall back to the
                // analysed type.
                if (!mask.IsAnyType && !mask.IsVoid)
                {
                    return mask;
                }

                // use analyzed type:
                if (this.TryAnalyseType(out var cache_ctx, out var cache_mask))
                {
                    // The cached mask belongs to another context and has to be imported into ctx
                    // before it can be used there.
                    return ctx.AddToContext(cache_ctx, cache_mask);
                }
            }

            return Renvilia.PHP.Nodes.TypeRef.TypeRefMask.AnyType;
        }

        TypeRefMask ITableConstant.GetType(ITypeRefContext ctx, ICallSiteContext binding) => GetTypeInternal(ctx, binding);

        /// <summary>
        /// Initializer can be null for an abstract constant; then no value is available.
        /// </summary>
        bool ITableConstant.TryGetValue(out object value)
        {
            value = null;
            return Initializer != null && Initializer.TryGetValue(out value);
        }

        #endregion

        #region ISerializableModel<ConstantOrProperty>

        /// <inheritdoc />
        public virtual ConstantOrProperty Serialize()
        {
            // A fresh context is used so the serialized type string does not depend on any
            // caller's state.
            var ctx = new TypeRefContext();
            var tmask = GetTypeInternal(ctx, null);
            return new ConstantOrProperty
            {
                Name = Name,
                Value = KnownValue,
                Attributes = MemberAttributes.Public | MemberAttributes.Constant,
                Summary = Summary.AsLocalizedString(),
                Type = tmask.IsAnyType || tmask.IsVoid ? null : ctx.ToString(tmask, true, false, true, TypeRefContext.NullTypeSyntax.NoNull),
                SeeAlso = this.PHPDocBlock?.GetElementOfType<SeeTag>()?.Text,
            };
        }
        #endregion
    }

    /// <summary>
    /// Represents a global <c>const</c>.
    /// </summary>
    internal sealed class GlobalConstantNode : ConstantNode
    {
        /// <summary>
        /// The global constant element.
        /// </summary>
        public GlobalConstantDecl GlobalConstantDecl => (GlobalConstantDecl)Element;

        /// <summary>
        /// Internal constructor.
        /// </summary>
        public GlobalConstantNode(GlobalConstDeclList declList, GlobalConstantDecl decl, BaseAstNode scope)
            : base(decl, decl.GetQualifiedName(), decl.Initializer, declList.PHPDoc, scope)
        {
        }

        #region ISerializableModel<ConstantOrProperty>

        /// <inheritdoc />
        public override ConstantOrProperty Serialize()
        {
            var result = base.Serialize();
            result.Uri = this.GetRelativeUri();
            return result;
        }

        #endregion
    }

    /// <summary>
    /// Represents a class constant.
    /// </summary>
    internal sealed class ClassConstantNode : ConstantNode, ITableTypeMember
    {
        public ClassConstantNode(ClassConstantDecl decl, TypeNode scope)
            : base(decl, new QualifiedNameRef(decl.Name.Span, new QualifiedName(new Name(decl.Name.Name.Value))), decl.Initializer, decl.GetPHPDoc(), scope)
        {
        }

        /// <summary>
        /// The class constant element.
        /// </summary>
        public ClassConstantDecl ClassConstantDecl => (ClassConstantDecl)Element;

        /// <exception cref="InvalidCastException">ContainingElement isn't ConstDeclList.</exception>
        private ConstDeclList ConstDeclList => (ConstDeclList)ClassConstantDecl.ContainingElement;

        /// <summary>Entire class constants can have a type next to them.</summary>
        public override Renvilia.PHP.Syntax.Ast.TypeRef Type => ConstDeclList.Type;

        /// <summary>
        /// Class constants are always created with their containing type node as scope; the cast
        /// relies on that.
        /// </summary>
        private TypeNode? ContainingType => (TypeNode?)Scope;

        /// <inheritdoc />
        public override NodeKind Kind => NodeKind.TypeConstant;

        protected override bool TryAnalyseType(out TypeRefContext ctx, out TypeRefMask tmask)
        {
            // The assignment inside the condition means tmask is already set whenever the property
            // lookup is reached.
            if (Initializer != null && (tmask = (TypeRefMask)Initializer.TypeInfoValue) != 0 &&
                Initializer.TryGetProperty<TypeRefContext>(out ctx))
            {
                return true;
            }

            ctx = null;
            tmask = default;
            return false;
        }

        #region ITableTypeMember

        /// <inheritdoc cref="ITableTypeMember.MemberAttributes" />
        public PhpMemberAttributes MemberAttributes => ConstDeclList.Modifiers | PhpMemberAttributes.Const;

        Name ITableTypeMember.MemberName => new Name(this.Name);

        /// <summary>
        /// Throws if Scope is null; a class constant always has a containing type.
        /// </summary>
        QualifiedName ITableTypeMember.MemberOf => this.ContainingType.QualifiedName;

        #endregion

        #region ISerializableModel<ConstantOrProperty>

        /// <inheritdoc />
        public override ConstantOrProperty Serialize()
        {
            var result = base.Serialize();
            // Class members link to a line anchor within their own file, unlike global constants,
            // which use a relative URI.
            result.Uri = this.TryGetPosition(out var line, out _) ? $"#{line}" : null;
            return result;
        }

        #endregion
    }
}
