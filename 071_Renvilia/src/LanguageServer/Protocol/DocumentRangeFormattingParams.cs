/*
 * Parameters for formatting part of a document: the document, the range to format, and the
 * formatting options to use.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DocumentRangeFormattingParams
    {
        [JsonProperty("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        [JsonProperty("range")]
        public Range Range { get; set; }

        [JsonProperty("options")]
        public FormattingOptions Options { get; set; }
    }
}
