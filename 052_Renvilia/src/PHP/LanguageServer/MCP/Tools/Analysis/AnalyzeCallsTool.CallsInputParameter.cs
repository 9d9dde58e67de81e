/*
 * Exposes call-hierarchy analysis as a tool: CallAsync parses the requested direction, finds every
 * function or method matching the fully qualified name, and builds one tree per match through
 * BuildCallHierarchy in the other part of the class. The list of root nodes is the result, each
 * root carrying its declaration location, and no match produces an error response.
 */
using System.Text.Json.Serialization;
using Renvilia.PHP.Nodes;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Analysis
{
    internal partial class AnalyzeCallsTool : CommonMcpTool<AnalyzeCallsTool.CallsInputParameter, IList<AnalyzeCallsTool.CallsHierarchyNode>>
    {
        public AnalyzeCallsTool(IMcpToolProvider provider) : base(provider)
        {
        }

        /// <summary>
        /// Direction is compared case-insensitively, so "Incoming" or "OUTGOING" are accepted; any
        /// other value, including null, maps to None and is rejected before any search runs.
        /// </summary>
        public override async System.Threading.Tasks.ValueTask<IList<CallsHierarchyNode>> CallAsync(CallsInputParameter arguments, List<Protocol.TextContentModel> responseComponent, System.Threading.CancellationToken cancellationToken)
        {
            var symbolFqn = arguments.SymbolFqn;
            var direction = arguments.Direction;
            var depth = arguments.Depth;

            // Validate direction
            var directionType = string.Equals(direction, "incoming", StringComparison.OrdinalIgnoreCase)
                ? Direction.Incoming
                : string.Equals(direction, "outgoing", StringComparison.OrdinalIgnoreCase)
                    ? Direction.Outgoing
                    : Direction.None;

            if (directionType == Direction.None)
            {
                throw new ArgumentException($"Invalid direction: {direction}. Expecting \"incoming\" or \"outgoing\".");
            }

            var resultsList = new List<CallsHierarchyNode>();

            // Search for symbols matching the given FQN
            foreach (var symbol in SymbolSearchService.SearchSymbolByFQN(symbolFqn, Renvilia.PHP.Nodes.NodeKind.Function | Renvilia.PHP.Nodes.NodeKind.MemberFunction))
            {
                // Each match gets a fresh visited map, so trees for different matches never share
                // nodes, while a node repeated inside one tree is the same object.
                var hierarchyRoot = BuildCallHierarchy(symbol, directionType, depth, new Dictionary<INode, CallsHierarchyNode>());
                if (hierarchyRoot != null)
                {
                    // The declaration location is appended after the tree is built, so it follows
                    // any call-site locations already added to the root when a recursive call
                    // leads back to it.
                    hierarchyRoot.AddLocation(symbol); // attach declaration
                    resultsList.Add(hierarchyRoot);
                }
            }

            // An empty list is reported as an error rather than returned, so callers get either at
            // least one root or an error response.
            if (resultsList.Count == 0)
            {
                throw new Renvilia.LanguageServer.Helpers.ErrorResponseException($"No symbol matching '{symbolFqn}' found.");
            }

            return resultsList;
        }

        #region ToolInfo

        protected override System.Text.Json.Serialization.Metadata.JsonTypeInfo<IList<CallsHierarchyNode>> OutputTypeInfo => Renvilia.PHP.LanguageServer.Protocol.RpcContext.Writer.IListCallsHierarchyNode;
        protected override System.Text.Json.Serialization.Metadata.JsonTypeInfo<CallsInputParameter> InputTypeInfo => Renvilia.PHP.LanguageServer.Protocol.RpcContext.Reader.CallsInputParameter;

        #endregion
    }
}
