/*
 * Resolves the node or nodes at a given document position and reports them in the same output
 * shape as the symbol search tool. The input is a standard text-document position, and the project
 * container is looked up from that document. Each resolved node is converted through
 * SearchSymbolOutputNode.From.
 */
using System.Text.Json.Serialization.Metadata;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.Nodes;

namespace Renvilia.PHP.LanguageServer.MCP.Tools.Search;

internal class SearchSymbolAtTool(IMcpToolProvider p) : CommonMcpTool<
    TextDocumentPositionParams,
    IList<SearchSymbolTool.SearchSymbolOutputNode>>(p)
{
    public override async ValueTask<IList<SearchSymbolTool.SearchSymbolOutputNode>> CallAsync(TextDocumentPositionParams position, List<TextContentModel> buffer, CancellationToken ct)
    {
        // The two extra outputs of ResolveNode are discarded; only the resolved nodes are used.
        var nodes = NodeUtils.ResolveNode(
            position,
            Host.ResolveProjectContainer(position.TextDocument),
            out _,
            out _);

        // Each result is unwrapped to its OriginalNode and kept only if it has a span. Nodes
        // without one are dropped, so an empty list can come back even when something resolved.
        return nodes
            .Select(n => n.OriginalNode)
            .OfType<INodeWithSpan>()
            .Select(n => (SearchSymbolTool.SearchSymbolOutputNode.From(n)))
            .ToList();
    }

    protected override JsonTypeInfo<TextDocumentPositionParams> InputTypeInfo => CommonRpcContext.Reader.TextDocumentPositionParams;

    protected override JsonTypeInfo<IList<SearchSymbolTool.SearchSymbolOutputNode>> OutputTypeInfo => RpcContext.Writer.IListSearchSymbolOutputNode;
}
