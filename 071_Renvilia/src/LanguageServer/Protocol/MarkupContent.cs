/*
 * Content text paired with its markup kind, exposed as public fields, not properties.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class MarkupContent
    {
        [JsonProperty("kind")]
        public string Kind;

        [JsonProperty("value")]
        public string Value;
    }
}
