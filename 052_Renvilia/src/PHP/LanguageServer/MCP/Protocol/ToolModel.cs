/*
 * JSON model of one tool, with a name, description and optional input and output schemas under
 * lower camel case property names.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.MCP.Protocol
{
    internal class ToolModel
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = default!;

        [JsonPropertyName("description")]
        public string Description { get; set; } = default!;

        /// <summary>
        /// A default JsonElement is left out when writing, so a tool without a schema omits the
        /// property.
        /// </summary>
        [JsonPropertyName("inputSchema")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public JsonElement InputSchema { get; set; }

        [JsonPropertyName("outputSchema")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public JsonElement OutputSchema { get; set; }
    }
}
