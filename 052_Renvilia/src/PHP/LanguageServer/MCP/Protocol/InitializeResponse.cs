using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.MCP.Protocol
{
    /// <summary>
    /// Server reply to the handshake: negotiated protocol version, capabilities and optional
    /// identity and instructions.
    /// </summary>
    internal class InitializeResponse
    {
        [JsonPropertyName("protocolVersion")]
        public string ProtocolVersion { get; set; }

        [JsonPropertyName("capabilities")]
        public ServerCapabilities Capabilities { get; set; }

        [JsonPropertyName("serverInfo"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ServerInfo ServerInfo { get; set; }

        /// <summary>
        /// Optional instructions for the client.
        /// </summary>
        [JsonPropertyName("instructions"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Instructions { get; set; }
    }

    internal class ServerCapabilities
    {
        /// <summary>
        /// Tools are available.
        /// /specification/2025-11-25/schema#toolscapability
        /// </summary>
        [JsonPropertyName("tools")]
        public ToolsCapabilities Tools { get; set; }
    }

    internal class ToolsCapabilities
    {
        /// <summary>
        /// Whether a server supports list_changed notifications.
        /// This notification is used to inform the client that the tools list has changed
        /// and the client should update its cache.
        /// </summary>
        [JsonPropertyName("listChanged"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? ListChanged { get; set; }
    }
}
