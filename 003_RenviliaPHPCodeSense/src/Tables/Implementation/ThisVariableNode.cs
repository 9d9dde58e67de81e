/*
 * Specialises VariableNode for $this by fixing the variable name and giving the node its own kind.
 * Its summary comes only from the summary tables, and it exposes no declaration span. Its type
 * falls back to the routine's own self type when analysis gives nothing useful.
 */
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.Analysis.Visitors;
using Renvilia.PHP.DocComments.Tags;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    sealed class ThisVariableNode : VariableNode
    {
        public ThisVariableNode(IRoutine routine, int position, INodesCollection tables)
            : base(VariableName.ThisVariableName, routine, position, tables)
        {
        }

        public override string Summary => Summaries?.GetThisVarSummary();
        public override NodeKind Kind => NodeKind.ThisVariable;

        public override TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared)
        {
            var mask = base.GetExpectedType(ctx, binding, declared);
            // Flow analysis often knows nothing specific about $this, so an uninitialized or
            // any-type result is replaced by the routine's self type, letting member lookups on
            // $this resolve against the enclosing class.
            if (mask.IsUninitialized || mask.IsAnyType)
            {
                mask = _routine.GetSelfTypeRef(ctx);
            }
            return mask;
        }

        /// <summary>
        /// $this is never declared in the source, so there is no location to navigate to.
        /// </summary>
        public override INodeSpan NodeSpan => null;
    }
}
