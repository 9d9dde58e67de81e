using Renvilia.LanguageServer.JsonRpc;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LSP.Utils;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LanguageServer.MCP.Tools;

/// <summary>
/// Helper base class for strongly-typed MCP tools.
/// </summary>
/// <typeparam name="TInput">Input arguments type.</typeparam>
/// <typeparam name="TOutput">Output structure.</typeparam>
internal abstract class CommonMcpTool<TInput, TOutput>(IMcpToolProvider provider) : ICommonMcpTool
{
    /// <summary>
    /// JSON type info for generating input schema.
    /// </summary>
    protected abstract JsonTypeInfo<TInput> InputTypeInfo { get; }

    /// <summary>
    /// JSON type info for generating output schema.
    /// </summary>
    protected abstract JsonTypeInfo<TOutput> OutputTypeInfo { get; }

    /// <summary>
    /// Calls the tool logic. 
    /// </summary>
    /// <param name="input">Input arguments.</param>
    /// <param name="output">Output content blocks.</param>
    /// <param name="token">Cancellation token.</param>
    public abstract ValueTask<TOutput> CallAsync(TInput input, List<TextContentModel> output, CancellationToken token);

    /// <summary>
    /// Tool provider. Where this tool belongs to.
    /// </summary>
    protected IMcpToolProvider Provider { get; } = provider;


    #region MCPTool

    /// <summary>
    /// The Workspace host.
    /// </summary>
    protected IWorkspaceHost Host => Provider.Host;

    /// <summary>
    /// A symbol search service used for finding symbols in the workspace.
    /// </summary>
    protected SymbolSearchService SymbolSearchService => Provider.Services.GetServiceOrThrow<SymbolSearchService>();

    /// <summary>
    /// Provides access to call hierarchy information.
    /// </summary>
    protected ICallHierarchyProvider CallHierarchyProvider => Provider.Services.GetServiceOrThrow<ICallHierarchyProvider>();

    /// <summary>
    /// JSON Schema of the tool's input type.
    /// </summary>
    public virtual JsonElement InputSchema => InputTypeInfo.GetJsonSchemaAsElement();

    /// <summary>
    /// JSON Schema of the tool's output type.
    /// </summary>
    public virtual JsonElement OutputSchema => OutputTypeInfo.GetJsonSchemaAsElement();

    /// <summary>
    /// This bridges the untyped tools/call arguments and the typed CallAsync overload. Missing
    /// arguments (Undefined) become default(TInput), which is null for reference types, so the
    /// typed implementation must handle that. An explicit JSON null deserializes to null in the
    /// same way.
    /// </summary>
    public async ValueTask<ToolsCallResponse> CallAsync(JsonElement arguments, CancellationToken token)
    {
        // Deserialize the input arguments
        TInput inputArguments = arguments.ValueKind != JsonValueKind.Undefined
            ? arguments.Deserialize<TInput>(InputTypeInfo)!
            : default!;

        // Tools add human-readable text blocks to this list while they run. It is returned
        // alongside the structured result and is empty if the tool adds nothing.
        var content = new List<TextContentModel>();

        // Execute the tool logic
        TOutput structuredContent = await CallAsync(inputArguments, content, token);

        // The structured result is serialized with OutputTypeInfo, the same type info that
        // produces OutputSchema, so the content matches the advertised schema.
        var structured = JsonSerializer.SerializeToElement(structuredContent, OutputTypeInfo);

        return new ToolsCallResponse { StructuredContent = structured, Content = content };
    }

    #endregion
}
