/*
 * A document symbol for outline views, nested through children to form a hierarchy. range covers
 * the whole declaration and selectionRange the part to highlight, such as its name. tags, detail
 * and children are left out of the JSON when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    // http://langserver.org/#definition
    // https://microsoft.github.io/language-server-protocol/specification#textDocumentPositionParams

    public sealed class DocumentSymbol
    {
        public string name { get; set; }
        public SymbolKind kind { get; set; }

        [JsonPropertyName("tags")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SymbolTag[] Tags { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string detail { get; set; }
        public Range range { get; set; }
        public Range selectionRange { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IList<DocumentSymbol> children { get; set; }
    }
}
