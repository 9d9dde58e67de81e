/*
 * Gives System.Text.Json build-time metadata for every JSON-RPC envelope, protocol parameter and
 * result type the language server reads or writes, so messages can be converted without runtime
 * reflection. The class stays empty and partial because the System.Text.Json source generator
 * fills in the rest from the attributes on it. Serialization code elsewhere is expected to pass
 * this context, or its generated type info, to JsonSerializer.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.PHP.Text;

namespace Renvilia.LanguageServer.JsonRpc
{
    // Each attribute registers exactly one type. A type missing here has no generated type info,
    // so serializing it through this context fails at run time. Collection shapes such as
    // IEnumerable<Location> and Location[] need their own entries even when the element type is
    // listed, because the generator treats each closed generic or array type separately.
    [JsonSerializable(typeof(RpcRequest))]
    [JsonSerializable(typeof(JsonElement))]
    [JsonSerializable(typeof(Protocol.Renvilia.TelemetryParams))]
    [JsonSerializable(typeof(ResponseError))]
    [JsonSerializable(typeof(Command))]
    // Protocol
    [JsonSerializable(typeof(InitializeParams))]
    [JsonSerializable(typeof(InitializeResult))]
    [JsonSerializable(typeof(CancelParams))]
    [JsonSerializable(typeof(DidOpenTextDocumentParams))]
    [JsonSerializable(typeof(DidChangeTextDocumentParams))]
    [JsonSerializable(typeof(DidCloseTextDocumentParams))]
    [JsonSerializable(typeof(DidChangeConfigurationParams))]
    [JsonSerializable(typeof(ConfigurationParams))]
    [JsonSerializable(typeof(PublishDiagnosticsParams))]
    [JsonSerializable(typeof(IEnumerable<PublishDiagnosticsParams>))]
    [JsonSerializable(typeof(ShowMessageParams))]
    [JsonSerializable(typeof(LogMessageParams))]
    [JsonSerializable(typeof(TextDocumentPositionParams))] // Completion, Definition, Hover, etc. parameters
    [JsonSerializable(typeof(CompletionList))]
    [JsonSerializable(typeof(CompletionItem?))]
    [JsonSerializable(typeof(IList<TextEdit>))]
    [JsonSerializable(typeof(IList<TextDocumentIdentifier>))]
    [JsonSerializable(typeof(SymbolInformation))]
    [JsonSerializable(typeof(IEnumerable<SymbolInformation>))]
    [JsonSerializable(typeof(Location[]))]
    [JsonSerializable(typeof(IEnumerable<Location>))]
    [JsonSerializable(typeof(Hover))]
    [JsonSerializable(typeof(MarkedString))] // Hover.contents may be a MarkedString
    [JsonSerializable(typeof(MarkupContent))] // Hover.contents may be a MarkupContent
    [JsonSerializable(typeof(Span))]
    [JsonSerializable(typeof(Position))]
    [JsonSerializable(typeof(InlineCompletionParams))]
    [JsonSerializable(typeof(InlineCompletionList))]
    [JsonSerializable(typeof(StringValue))]
    [JsonSerializable(typeof(DocumentDiagnosticParams))]
    [JsonSerializable(typeof(DocumentDiagnosticReport))]
    [JsonSerializable(typeof(long))] // Range.end.character in Visual Studio Code can be set to 2147483647, which is not representable as an int.
    public partial class CommonRpcContext : JsonSerializerContext
    {
    }
}
