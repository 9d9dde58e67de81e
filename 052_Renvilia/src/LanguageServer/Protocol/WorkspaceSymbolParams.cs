/*
 * Carries the query string for a workspace-wide symbol search request.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class WorkspaceSymbolParams
    {
        [JsonPropertyName("query")]
        public string Query { get; set; }
    }
}
