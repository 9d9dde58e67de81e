/*
 * A field node for an instance field known only by its name. It carries a type mask tied to the
 * type context it was built in. It reports no modifiers, object as its owner and the 'var'
 * keyword.
 */
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using System;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    /// <summary>
    /// The <c>$dynfield</c> of unknown type.
    /// </summary>
    internal sealed class DynamicInstanceFieldNode : IFieldNode
    {
        readonly TypeRefContext _ctx;
        readonly TypeRefMask _type;

        public DynamicInstanceFieldNode(TypeRefContext ctx, TypeRefMask type, string name)
        {
            _ctx = ctx;
            _type = type;
            this.MemberName = new Name(name);
        }

        #region IFieldNode

        /// <summary>
        /// The field counts as typed only when the mask is neither void nor the any type.
        /// </summary>
        public bool HasTypeHint => !_type.IsVoidOrAnyType;

        public PhpMemberAttributes MemberAttributes => PhpMemberAttributes.None;

        public Name MemberName { get; }

        public QualifiedName MemberOf => QualifiedName.Object;

        public string VariableKeyword => "var";

        #endregion

        #region ITableVar

        public string InitialValue => null;

        #endregion

        #region INode

        public string Summary => null;

        public NodeKind Kind => NodeKind.Field;

        #endregion

        #region IVariableNode

        public string Name => MemberName.Value;

        /// <summary>
        /// The stored mask is relative to _ctx, so it is carried into the caller's context through
        /// AddToContext; binding and declared are ignored.
        /// </summary>
        public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false) => ctx.AddToContext(_ctx, _type);

        #endregion
    }
}
