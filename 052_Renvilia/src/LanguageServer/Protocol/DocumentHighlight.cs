using System.Text.Json.Serialization;
namespace Renvilia.LanguageServer.Protocol
{
    class DocumentHighlight
    {
        [JsonPropertyName("range")]
        public Range Range { get; set; }

        /// <summary>
        /// Serialized as "kind"; when null it is written as null.
        /// </summary>
        [JsonPropertyName("kind")]
        public int? Number { get; set; }
    }
}
