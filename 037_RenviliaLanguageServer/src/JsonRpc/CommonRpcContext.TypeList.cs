/*
 * Declares a System.Text.Json source-generated serializer context for the language server's
 * JSON-RPC messages. Each JsonSerializable attribute asks the source generator to emit
 * serialization metadata for that type in the other half of this partial class, so serialization
 * that goes through this context does not rely on runtime reflection.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.Text;

namespace Renvilia.LanguageServer.JsonRpc
{
    // Generated metadata is keyed on the exact type passed to the serializer, so sequence shapes
    // such as IEnumerable<Location> and Location[] are each listed separately. A type used through
    // this context that is neither listed here nor reachable from a listed type's properties has
    // no metadata.
    [JsonSerializable(typeof(RpcRequest))]
    [JsonSerializable(typeof(JsonElement))]
    [JsonSerializable(typeof(TelemetryParams))]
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
    [JsonSerializable(typeof(long))]
    public partial class CommonRpcContext : JsonSerializerContext
    {
    }
}
