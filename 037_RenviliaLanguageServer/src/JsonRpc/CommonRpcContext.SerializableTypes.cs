/*
 * Declares, through System.Text.Json source generation, the JSON-RPC message and protocol types
 * this context can serialize and deserialize without runtime reflection. Each JsonSerializable
 * attribute makes the generator emit metadata for that type and for the types reachable through
 * its members. The partial class then exposes two shared instances, one built from the read
 * options and one from the write options, so parsing and writing can follow different settings
 * over the same set of types.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.Text;

namespace Renvilia.LanguageServer.JsonRpc;

/// <summary>
/// Provides source-generated serialization metadata for the JSON-RPC messages and protocol types.
/// </summary>
[JsonSerializable(typeof(RpcRequest))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(Protocol.Renvilia.TelemetryParams))]
[JsonSerializable(typeof(ResponseError))]
[JsonSerializable(typeof(Command))]
[JsonSerializable(typeof(Position))]
[JsonSerializable(typeof(Span))]
[JsonSerializable(typeof(CancelParams))]
[JsonSerializable(typeof(InitializeParams))]
[JsonSerializable(typeof(InitializeResult))]
[JsonSerializable(typeof(DidOpenTextDocumentParams))]
[JsonSerializable(typeof(DidChangeTextDocumentParams))]
[JsonSerializable(typeof(DidCloseTextDocumentParams))]
[JsonSerializable(typeof(DidChangeConfigurationParams))]
[JsonSerializable(typeof(ConfigurationParams))]
[JsonSerializable(typeof(PublishDiagnosticsParams))]
[JsonSerializable(typeof(IEnumerable<PublishDiagnosticsParams>))]
[JsonSerializable(typeof(ShowMessageParams))]
[JsonSerializable(typeof(LogMessageParams))]
[JsonSerializable(typeof(TextDocumentPositionParams))]
[JsonSerializable(typeof(CompletionList))]
[JsonSerializable(typeof(CompletionItem?))]
[JsonSerializable(typeof(IList<TextEdit>))]
[JsonSerializable(typeof(IList<TextDocumentIdentifier>))]
[JsonSerializable(typeof(SymbolInformation))]
[JsonSerializable(typeof(IEnumerable<SymbolInformation>))]
[JsonSerializable(typeof(Location[]))]
[JsonSerializable(typeof(IEnumerable<Location>))]
[JsonSerializable(typeof(Hover))]
[JsonSerializable(typeof(MarkedString))]
[JsonSerializable(typeof(MarkupContent))]
[JsonSerializable(typeof(InlineCompletionParams))]
[JsonSerializable(typeof(InlineCompletionList))]
[JsonSerializable(typeof(StringValue))]
[JsonSerializable(typeof(DocumentDiagnosticParams))]
[JsonSerializable(typeof(DocumentDiagnosticReport))]
[JsonSerializable(typeof(long))] // ?? for whatever reason this is not included, but required.
public partial class CommonRpcContext : JsonSerializerContext
{
    // Created once when the type initializes and shared by every caller; use it when parsing
    // incoming messages so that the read options apply.
    public static readonly CommonRpcContext Reader = new(CreateReadOptions());
    // Counterpart for outgoing messages, bound to the write options instead.
    public static readonly CommonRpcContext Writer = new(CreateWriteOptions());
}
