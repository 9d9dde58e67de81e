using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    /// <summary>
    /// A range in the expand-selection chain; <see cref="Parent"/> contains it.
    /// </summary>
    sealed class SelectionRange
    {
        [JsonPropertyName("range")]
        public Range Range { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("parent")]
        public SelectionRange Parent { get; set; }
    }

    sealed class SelectionRangeParams : WorkDoneProgressParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        /// <summary>
        /// The positions inside the text document, one selection chain is returned for each.
        /// </summary>
        [JsonPropertyName("positions")]
        public Position[] Positions { get; set; }
    }
}
