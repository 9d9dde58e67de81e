using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.MCP.Protocol
{
    /// <summary>
    /// Server card returned by discovery; it holds the same capabilities and server information as
    /// the handshake response.
    /// </summary>
    internal class DiscoverResponse
    {
        /// <example>complete</example>
        [JsonPropertyName("resultType")]
        public string ResultType { get; set; } = "complete";

        [JsonPropertyName("supportedVersions")]
        public List<string> SupportedVersions { get; set; }

        [JsonPropertyName("capabilities")]
        public ServerCapabilities Capabilities { get; set; }

        /// <summary>
        /// Provides identifying information about the MCP server: the same <see cref="ServerInfo"/> payload as the
        /// legacy <c>serverInfo</c> in <see cref="InitializeResponse"/>.
        /// </summary>
        [JsonPropertyName("_meta")]
        public Dictionary<string, ServerInfo> Meta {  get; set; }

        /// <summary>
        /// Guidance for LLMs on how to use this server (see
        /// https://modelcontextprotocol.io/specification/draft/basic/lifecycle):
        /// - Be concise to maximize success rates
        /// - Use examples extensively
        /// - Summarize critical steps up-front
        /// - Reinforce key points throughout
        /// - Consider safety measures like confirmations
        /// - Shape workflows around available tools
        /// - Encourage specific planning behaviors
        /// - Anticipate and prevent common failures
        /// </summary>
        [JsonPropertyName("instructions")]
        public string Instructions { get; set; }

        /// <summary>
        /// Maximum time, in milliseconds, clients may cache the server card
        /// before re-fetching (see SEP-2127).
        /// </summary>
        /// <example>3600000</example>
        [JsonPropertyName("ttlMs")]
        public long TtlMs { get; set; } = 1000 * 60 * 60;

        /// <summary>
        /// Caching scope of the server card: "public" or "private"
        /// (see SEP-2127).
        /// </summary>
        /// <example>public</example>
        [JsonPropertyName("cacheScope")]
        public string CacheScope { get; set; } = "public";
    }

    /// <summary>
    /// Identity of the server; only the name is always written, the other fields are left out when
    /// null.
    /// </summary>
    internal class ServerInfo
    {
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("title"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Title { get; set; }
        [JsonPropertyName("description"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Description { get; set; }
        [JsonPropertyName("websiteUrl"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string WebsiteUrl { get; set; }
        [JsonPropertyName("icons"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ServerInfoIcon[] Icons { get; set; }
        [JsonPropertyName("version"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Version { get; set; }
    }

    public class ServerInfoIcon
    {
        [JsonPropertyName("src"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Src { get; set; }
        [JsonPropertyName("mimeType"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string MimeType { get; set; }
        [JsonPropertyName("sizes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string[] Sizes { get; set; }
    }
}
