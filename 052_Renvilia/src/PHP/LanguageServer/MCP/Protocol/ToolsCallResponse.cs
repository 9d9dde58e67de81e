/*
 * Result shape of a tool call: a list of text items plus optional structured JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.MCP.Protocol
{
    internal class ToolsCallResponse
    {
        /// <summary>
        /// The list starts empty and is omitted only when null, so an empty list is still written
        /// as an empty array.
        /// </summary>
        [JsonPropertyName("content"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public IList<TextContentModel> Content { get; set; } = new List<TextContentModel>();

        /// <summary>
        /// A default JsonElement is omitted when written, so a result without structured content
        /// has no such field.
        /// </summary>
        [JsonPropertyName("structuredContent"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public JsonElement StructuredContent { get; set; }
    }

    internal class TextContentModel
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "text";

        [JsonPropertyName("text")]
        public string Text { get; set; }
    }
}
