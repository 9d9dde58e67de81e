/*
 * Holds the JSON "id" of a request to cancel, of any JSON type.
 */
using Newtonsoft.Json;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    [JsonObject]
    class CancelParams
    {
        [JsonProperty("id")]
        public object Id { get; set; }
    }
}
