using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DocumentHighlight
    {
        [JsonProperty("range")]
        public Range Range { get; set; }

        /// <summary>
        /// Serialized under the name "kind".
        /// </summary>
        [JsonProperty("kind")]
        public int? Number { get; set; }
    }
}
