/*
 * Parameters for formatting a range of a document, binding the protocol's textDocument, range and
 * options names to Pascal-case properties.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class DocumentRangeFormattingParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        [JsonPropertyName("range")]
        public Range Range { get; set; }

        [JsonPropertyName("options")]
        public FormattingOptions Options { get; set; }
    }
}
