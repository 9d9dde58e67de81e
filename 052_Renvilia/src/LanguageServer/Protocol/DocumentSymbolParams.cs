/*
 * Parameters naming the document whose symbols are requested.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class DocumentSymbolParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }
    }
}
