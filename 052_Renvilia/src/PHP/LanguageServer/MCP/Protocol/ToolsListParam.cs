/*
 * Paging request and response for listing tools: the cursor returned as nextCursor is passed back
 * to fetch the following page.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.MCP.Protocol
{
    internal class ToolsListParam
    {
        [JsonPropertyName("cursor")]
        public string Cursor { get; set; }
    }

    internal class ToolsListResponse
    {
        [JsonPropertyName("tools")]
        public IList<ToolModel> Tools { get; set; }

        [JsonPropertyName("nextCursor")]
        public string NextCursor { get; set; }
    }
}
