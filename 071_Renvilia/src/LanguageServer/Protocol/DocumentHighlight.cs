using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DocumentHighlight
    {
        [JsonProperty("range")]
        public Range Range { get; set; }

        /// <summary>
        /// Serialized under the name "number".
        /// </summary>
        [JsonProperty("number")]
        public int? Number { get; set; }
    }
}
