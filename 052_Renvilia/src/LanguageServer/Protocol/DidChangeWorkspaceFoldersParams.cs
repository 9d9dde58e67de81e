/*
 * Carries the workspace folder change event, bound to the JSON key "event" through a
 * System.Text.Json attribute.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class DidChangeWorkspaceFoldersParams
    {
        [JsonPropertyName("event")]
        public WorkspaceFoldersChangeEvent Event { get; set; }
    }
}
