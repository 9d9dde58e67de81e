using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LSP.Threading;

namespace Renvilia.PHP.LanguageServer.MCP.Tools;

/// <summary>
/// MCP Tool that can be used as a standalone non-{json-rpc} structured method.
/// </summary>
internal interface ICommonMcpTool
{
    /// <summary>
    /// MCP tool input schema.
    /// </summary>
    JsonElement InputSchema { get; }

    /// <summary>
    /// MCP tool output schema.
    /// </summary>
    JsonElement OutputSchema { get; }

    /// <summary>
    /// Calls the tool.
    /// </summary>
    ValueTask<Protocol.ToolsCallResponse> CallAsync(JsonElement input, CancellationToken cancellationToken);
}
