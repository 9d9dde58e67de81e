/*
 * Find-references parameters: a document position and whether to include the declaration itself.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class ReferenceParams : TextDocumentPositionParams
    {
        [JsonPropertyName("includeDeclaration")]
        public bool IncludeDeclaration { get; set; }
    }
}
