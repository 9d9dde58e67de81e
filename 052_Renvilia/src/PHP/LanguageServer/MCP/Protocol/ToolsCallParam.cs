/*
 * Parameters of a tool call: the tool name and its raw JSON arguments, which are left out on write
 * while unset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.MCP.Protocol
{
    internal class ToolsCallParam
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("arguments"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public JsonElement Arguments { get; set; }
    }
}
