/*
 * Declares a System.Text.Json source-generation context. Each JsonSerializable attribute makes the
 * generator build serialization metadata for that exact type at compile time. The class is partial
 * so the generator can add members to it, and the metadata is reached through properties on
 * CommonRpcContext.Default, as the stream reader does with Default.RpcRequest. Serializing or
 * deserializing through this context works only for listed types, so a new message or result type
 * must be added here as well.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.JsonRpc;

// Metadata is built for each declared type, so a collection such as
// IEnumerable<PublishDiagnosticsParams> or Location[] needs its own entry besides its element
// type; JsonElement and long are listed the same way, letting raw JSON values and 64-bit integers
// pass through this context.
[JsonSerializable(typeof(RpcRequest))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(Protocol.Renvilia.TelemetryParams))]
[JsonSerializable(typeof(Protocol.ResponseError))]
[JsonSerializable(typeof(Protocol.Command))]
[JsonSerializable(typeof(Protocol.Position))]
[JsonSerializable(typeof(PHP.Text.Span))]
[JsonSerializable(typeof(Protocol.CancelParams))]
[JsonSerializable(typeof(Protocol.InitializeParams))]
[JsonSerializable(typeof(Protocol.InitializeResult))]
[JsonSerializable(typeof(Protocol.DidOpenTextDocumentParams))]
[JsonSerializable(typeof(Protocol.DidChangeTextDocumentParams))]
[JsonSerializable(typeof(Protocol.DidCloseTextDocumentParams))]
[JsonSerializable(typeof(Protocol.DidChangeConfigurationParams))]
[JsonSerializable(typeof(Protocol.ConfigurationParams))]
[JsonSerializable(typeof(Protocol.PublishDiagnosticsParams))]
[JsonSerializable(typeof(IEnumerable<Protocol.PublishDiagnosticsParams>))]
[JsonSerializable(typeof(Protocol.ShowMessageParams))]
[JsonSerializable(typeof(Protocol.LogMessageParams))]
[JsonSerializable(typeof(Protocol.TextDocumentPositionParams))]
[JsonSerializable(typeof(Protocol.CompletionList))]
[JsonSerializable(typeof(Protocol.CompletionItem?))]
[JsonSerializable(typeof(IList<Protocol.TextEdit>))]
[JsonSerializable(typeof(IList<Protocol.TextDocumentIdentifier>))]
[JsonSerializable(typeof(Protocol.SymbolInformation))]
[JsonSerializable(typeof(IEnumerable<Protocol.SymbolInformation>))]
[JsonSerializable(typeof(Protocol.Location[]))]
[JsonSerializable(typeof(IEnumerable<Protocol.Location>))]
[JsonSerializable(typeof(Protocol.Hover))]
[JsonSerializable(typeof(Protocol.MarkedString))]
[JsonSerializable(typeof(Protocol.MarkupContent))]
[JsonSerializable(typeof(Protocol.InlineCompletionParams))]
[JsonSerializable(typeof(Protocol.InlineCompletionList))]
[JsonSerializable(typeof(Protocol.StringValue))]
[JsonSerializable(typeof(Protocol.DocumentDiagnosticParams))]
[JsonSerializable(typeof(Protocol.DocumentDiagnosticReport))]
[JsonSerializable(typeof(long))]
public partial class CommonRpcContext : JsonSerializerContext
{
}
