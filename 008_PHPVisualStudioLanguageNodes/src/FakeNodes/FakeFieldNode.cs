/*
 * Abstract base for a class field that has no source declaration. Subclasses supply only the field
 * name and its declaring type. Kind and Name are fixed, and the remaining members return neutral
 * defaults that subclasses may override.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Tables;

namespace PHP.VisualStudio.Language.Nodes.FakeNodes
{
    /// <summary>
    /// Defines virtual class field.
    /// </summary>
    internal abstract class FakeFieldNode : IFieldNode, ITableField
    {
        protected FakeFieldNode()
        {
        }

        #region ITableField

        public abstract Name MemberName { get; }

        public abstract QualifiedName MemberOf { get; }

        public virtual PhpMemberAttributes MemberAttributes => PhpMemberAttributes.None;

        public virtual string VariableKeyword => "var";

        public virtual string InitialValue => null;

        public virtual bool HasTypeHint => false;

        public virtual string Summary => null;

        public NodeKind Kind => NodeKind.Field;

        /// <summary>
        /// Read from MemberName on every access, so it always matches the name the subclass
        /// returns.
        /// </summary>
        public string Name => MemberName.Value;

        #endregion

        #region INode

        /// <summary>
        /// With no type information available, the expected type is AnyType regardless of the
        /// context, the call site or onlyKeyed.
        /// </summary>
        public virtual TypeRefMask GetExpectedType(ITypeRefContext context, ICallSiteContext csite, bool onlyKeyed = false) => TypeRefMask.AnyType;

        #endregion
    }
}
