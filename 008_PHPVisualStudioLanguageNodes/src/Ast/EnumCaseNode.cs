/*
 * Models a PHP enum case as a constant member of its enum. It reuses the constant node logic,
 * passing the case's backing expression as the initializer. Type resolution is overridden so the
 * case's type is the enum itself, and initializer analysis is switched off.
 */
using PHP.VisualStudio.Language.Ast;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.DocComments;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using TypeRefMask = Renvilia.PHP.Nodes.TypeRef.TypeRefMask;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Represents a enum case.
    /// </summary>
    internal sealed class EnumCaseNode : ConstantNode, ITableTypeMember, IEnumCaseNode
    {
        public EnumCaseDecl EnumCaseDecl => (EnumCaseDecl)Element;

        /// <inheritdoc />
        public override NodeKind Kind => NodeKind.TypeConstant;

        /// <summary>
        /// Returning null skips the base lookup through PHPDoc, the declared type and the
        /// initializer, which would otherwise describe the backing value.
        /// </summary>
        public override string KnownType => default;

        /// <summary>
        /// Scope is the TypeNode given to the constructor, so this cast holds for nodes built
        /// through it.
        /// </summary>
        private TypeNode ContainingType => (TypeNode)Scope;

        public EnumCaseNode(EnumCaseDecl decl, TypeNode scope) : base(decl, new QualifiedNameRef(decl.Name.Span, new QualifiedName(new Name(decl.Name.Name.Value))), decl.Expression, decl.GetPHPDoc(), scope)
        {
        }

        /// <summary>
        /// PHPDoc and initializer are ignored: a case of enum Suit resolves to the Suit type mask,
        /// not to the type of its backing value.
        /// </summary>
        protected override TypeRefMask GetTypeInternal(ITypeRefContext ctx, ICallSiteContext binding) => ctx.GetTypeMask(ContainingType.QualifiedName, this.ContainingType);

        /// <summary>
        /// This always fails, so no analyzed initializer type can feed a type fallback.
        /// </summary>
        protected override bool TryAnalyseType(out TypeRefContext ctx, out TypeRefMask tmask)
        {
            ctx = null;
            tmask = 0;
            return false;
        }

        #region ITableTypeMember

        /// <summary>
        /// Only Const is reported; no declared modifiers are read for cases.
        /// </summary>
        public PhpMemberAttributes MemberAttributes => PhpMemberAttributes.Const;

        Name ITableTypeMember.MemberName => this.QualifiedName.Name;

        QualifiedName ITableTypeMember.MemberOf => this.ContainingType.QualifiedName;

        #endregion

        #region ISerializableModel<ConstantOrProperty>

        /// <inheritdoc />
        public override ConstantOrProperty Serialize()
        {
            var result = base.Serialize();
            result.Uri = this.TryGetPosition(out var line, out _) ? $"#{line}" : null;
            return result;
        }

        #endregion
    }
}
