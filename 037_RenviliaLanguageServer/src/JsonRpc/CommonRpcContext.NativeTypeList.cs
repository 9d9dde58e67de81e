namespace Renvilia.LanguageServer.JsonRpc;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;

/// <summary>
/// JSON Serialization Context required for .NET native compilation.
/// Defines number of types used in the protocol.
/// </summary>
[JsonSerializable(typeof(RpcRequest))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(TelemetryParams))]
[JsonSerializable(typeof(ResponseError))]
[JsonSerializable(typeof(Command))]
[JsonSerializable(typeof(Position))]
[JsonSerializable(typeof(Renvilia.PHP.Text.Span))]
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
// [diagnostics]
[JsonSerializable(typeof(DocumentDiagnosticParams))]
[JsonSerializable(typeof(DocumentDiagnosticReport))]
[JsonSerializable(typeof(long))]
public partial class CommonRpcContext : JsonSerializerContext { }
