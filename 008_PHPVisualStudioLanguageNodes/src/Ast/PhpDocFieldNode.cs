/*
 * Exposes a class member that exists only as a PHPDoc property tag as a field node, so it can be
 * listed alongside declared fields. The name, summary, read-only flag, source span and type all
 * come from the tag. The owning type node supplies the naming context and type-name translation
 * used to read the tag's type string.
 */
using System;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Common;
using Member = Renvilia.PHP.Manual.Model.Member;
using NamingContext = Renvilia.PHP.Syntax.NamingContext;
using Manual = Renvilia.PHP.Manual;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Synthesized field node for <c>@property</c> PhpDoc node.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("@property {TypeNode.Name,nq}::${Name,nq}")]
    internal sealed class PhpDocFieldNode : BaseNode, IFieldNode, INodeFromDocComment, ISerializableModel<ConstantOrProperty>
    {
        public PropertyTag PropertyTag { get; }

        /// <summary>
        /// Scope is passed in as a TypeNode by the constructor, so this cast holds for every
        /// instance.
        /// </summary>
        public TypeNode TypeNode => (TypeNode)Scope;

        public NamingContext NamingContext => TypeNode.Naming;

        public PhpDocFieldNode(PropertyTag propertyTag, TypeNode scope) : base(scope)
        {
            this.PropertyTag = propertyTag;
        }

        public override string? Name => PropertyTag.Variable.Name.Value;

        public override bool TryGetSummary(out string? summary)
        {
            // The description is assigned inside the test, so callers still receive the null or
            // empty text when the method returns false.
            return !string.IsNullOrEmpty(summary = PropertyTag.Description);
        }

        #region Node, IFieldNode

        public override NodeKind Kind => NodeKind.Field;

        Span Span => PropertyTag.Span;
        /// <summary>
        /// The span points at the tag inside the doc comment of the owning type, since there is no
        /// declaration statement for this member.
        /// </summary>
        public override INodeSpan NodeSpan => Language.Nodes.NodeSpanFactory.CreateSpanRef(TypeNode.GlobalCode, Span);

        public bool HasTypeHint => string.IsNullOrEmpty(PropertyTag.TypeName) == false;

        /// <summary>
        /// Only the tag name property-read marks the member read-only; any other tag name yields no
        /// attributes.
        /// </summary>
        public PhpMemberAttributes MemberAttributes => PropertyTag.Name == "property-read" ? PhpMemberAttributes.ReadOnly : 0;

        #endregion

        #region ITableTypeMember

        Name ITableTypeMember.MemberName => new Name(this.Name);

        QualifiedName ITableTypeMember.MemberOf => TypeNode.QualifiedName;

        #endregion

        #region IVariableNode, ITableVar

        public string? VariableKeyword => "@property";

        /// <summary>
        /// The raw type name written in the tag is passed through the owning type node's
        /// translation before it is reported.
        /// </summary>
        public string? KnownType => TypeNode.TranslatePHPDocTypeNames(PropertyTag.TypeName);

        public string? InitialValue => null;

        TypeRefMask ITableVar.GetExpectedType(ITypeRefContext ctx, ICallSiteContext? binding, bool declared)
        {
            // The tag's type string is parsed against the owning type's naming context, so
            // relative class names resolve the same way as in the type's own code.
            return Renvilia.PHP.ControlFlow.TypeRef.Helpers.PHPDoc.GetTypeMask(ctx, PropertyTag.TypeName, NamingContext, TypeNode, binding, false);
        }

        #endregion

        #region ISerializableModel

        ConstantOrProperty ISerializableModel<ConstantOrProperty>.Serialize()
        {
            var razor = new ConstantOrProperty
            {
                Name = this.Name,
                Attributes = this.MemberAttributes.AsMemberAttributes() | Renvilia.PHP.Manual.Model.MemberAttributes.Static | Renvilia.PHP.Manual.Model.MemberAttributes.ReadOnly,
                Summary = Summary.AsLocalizedString("en"),
                Type = this.KnownType,
            };

            //
            return razor;
        }

        #endregion
    }
}
