/*
 * Presents a field declared on one type as a member of an aliased type, forwarding every field
 * query to the wrapped field. The base class holds the original type, the alias type, the aliasing
 * name and the naming context.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    internal class AliasedFieldNode : AliasedMemberNode, IFieldNode
    {
        readonly IFieldNode _field;
        public override INode Original => _field;

        /// <summary>
        /// The base class reads the member's table data through this property, so it resolves to
        /// the wrapped field.
        /// </summary>
        protected override ITableTypeMember Member => _field;

        public AliasedFieldNode(IFieldNode field, ITypeNode originalType, ITypeNode aliasType, QualifiedNameSpec aliasing, NamingContext namingContext) :
            base(originalType, aliasType, aliasing, namingContext)
        {
            _field = field;
        }

        /// <summary>
        /// Uses the wrapped field's hash, so the alias hashes the same as the field it wraps.
        /// </summary>
        public override int GetHashCode()
        {
            return _field.GetHashCode();
        }

        public string VariableKeyword => _field.VariableKeyword;

        public string InitialValue => _field.InitialValue;

        public bool HasTypeHint => _field.HasTypeHint;

        /// <summary>
        /// Converts the call site through the base class's TransferBindingContext before
        /// delegating, so the field's expected type is worked out against the aliased binding
        /// rather than the raw call site.
        /// </summary>
        public Renvilia.PHP.Nodes.TypeRef.TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext callsite, bool methodInstance = false)
        {
            return _field.GetExpectedType(ctx, TransferBindingContext(callsite), methodInstance);
        }
    }
}
