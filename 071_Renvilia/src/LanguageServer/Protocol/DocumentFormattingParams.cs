/*
 * Parameters for formatting a whole document: which document, plus the tab and spacing options to
 * apply.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DocumentFormattingParams
    {
        [JsonProperty("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        [JsonProperty("options")]
        public FormattingOptions Options { get; set; }
    }
}
