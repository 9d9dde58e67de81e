/*
 * A field table entry that stands for several field nodes merged together. Identity members such
 * as attributes, name, owner and keyword are taken from the first node. Expected type, summary,
 * initial value and type hint are combined across all nodes.
 */
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using System.Linq;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    public sealed class MergedProperty : MergedTableNode<MergedProperty, IFieldNode>, IFieldNode, ITableField, ITableVar, ITableTypeMember, IVariableNode, INode, IHasName
    {
        TypeRefMask ITableVar.GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared)
        {
            // Starts from an empty mask and folds in each node's expected type with
            // MergeMixedAware, not a plain bitwise OR.
            TypeRefMask result = 0;
            var nodes = Nodes;
            for (int i = 0; i < nodes.Count; i++)
                result = TypeRefContextExtensions.MergeMixedAware(ctx, result, nodes[i].GetExpectedType(ctx, binding, declared));

            return result;
        }

        /// <summary>
        /// Nodes[0] requires at least one merged node, and an empty list throws.
        /// </summary>
        PhpMemberAttributes ITableTypeMember.MemberAttributes => Nodes[0].MemberAttributes;

        Name ITableTypeMember.MemberName => Nodes[0].MemberName;

        QualifiedName ITableTypeMember.MemberOf => Nodes[0].MemberOf;

        string IHasName.Name => Nodes[0].Name;

        /// <summary>
        /// The first non-empty summary in node order, or null when every summary is null or empty.
        /// </summary>
        string INode.Summary => Nodes.Select(n => n.Summary).FirstOrDefault(value => !string.IsNullOrEmpty(value));

        NodeKind INode.Kind => NodeKind.Field;

        string IVariableNode.VariableKeyword => Nodes[0].VariableKeyword;

        /// <summary>
        /// The first non-null value in node order, so an empty string still counts.
        /// </summary>
        string IVariableNode.InitialValue
            => Nodes.Select(n => n.InitialValue).FirstOrDefault(value => value != null);

        bool IFieldNode.HasTypeHint => Nodes.Any(f => f.HasTypeHint);
    }
}
