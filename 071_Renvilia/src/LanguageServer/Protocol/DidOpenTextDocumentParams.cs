/*
 * Carries the document item being opened, under the JSON key textDocument.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DidOpenTextDocumentParams
    {
        [JsonProperty("textDocument")]
        public TextDocumentItem TextDocument { get; set; }
    }
}
