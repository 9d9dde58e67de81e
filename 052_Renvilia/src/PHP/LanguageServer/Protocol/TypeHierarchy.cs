using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    class TypeHierarchyItem
    {
        /// <summary>
        /// The name of this item.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// The kind of this item.
        /// </summary>
        [JsonPropertyName("kind")]
        public SymbolKind Kind { get; set; }

        /// <summary>
        /// More detail for this item, e.g. the signature of a function.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("detail")]
        public string Detail { get; set; }

        /// <summary>
        /// The resource identifier of this item.
        /// </summary>
        [JsonPropertyName("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// The range enclosing this symbol.
        /// </summary>
        [JsonPropertyName("range")]
        public Range Range { get; set; }

        /// <summary>
        /// The range that should be selected and revealed when this symbol is being picked.
        /// </summary>
        [JsonPropertyName("selectionRange")]
        public Range SelectionRange { get; set; }

        /// <summary>
        /// The type (or type mask) of the item written with full names; preserved between the
        /// prepare request and the supertypes/subtypes requests, which parse it again.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("data")]
        public string Data { get; set; }
    }

    class TypeHierarchyPrepareParams : TextDocumentPositionParams
    {
    }

    class TypeHierarchyParams : WorkDoneProgressParams
    {
        [JsonPropertyName("item")]
        public TypeHierarchyItem Item { get; set; }
    }
}
