/*
 * Request parameters of the MCP initialize call; client capabilities and client info stay raw JSON
 * elements instead of being bound to typed models.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.MCP.Protocol
{
    internal class InitializeParam
    {
        [JsonPropertyName("protocolVersion")]
        public string ProtocolVersion { get; set; }

        [JsonPropertyName("capabilities")]
        public JsonElement Capabilities { get; set; }

        [JsonPropertyName("clientInfo")]
        public JsonElement ClientInfo { get; set; }
    }
}
