using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class FileEvent
    {
        [JsonProperty("uri")]
        public string Uri { get; set; }  // This cannot be DocumentUri due to deserialization, DocumentUri doesn't have proper constructor for that.

        [JsonProperty("type")]
        public FileChangeType Type { get; set; }
    }
}
