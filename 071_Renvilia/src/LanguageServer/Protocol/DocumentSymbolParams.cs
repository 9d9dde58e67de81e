/*
 * Identifies the document whose symbols are requested, under the key textDocument.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DocumentSymbolParams
    {
        [JsonProperty("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }
    }
}
