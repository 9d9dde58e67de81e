/*
 * Request parameters holding one versioned text document identifier, read from the JSON property
 * textDocument.
 */
using Renvilia.LanguageServer.Protocol;
using System.Text.Json.Serialization;

namespace Renvilia.PHP.LSP.Protocol.Renvilia;

class GetPhpArtifactsParams
{
    [JsonPropertyName("textDocument")]
    public VersionedTextDocumentIdentifier TextDocument { get; set; }
}
