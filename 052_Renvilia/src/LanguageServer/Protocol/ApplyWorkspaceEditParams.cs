/*
 * Payload asking the client to apply a workspace edit, with a label and metadata whose nullable
 * flag can mark the edit as a refactoring.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class ApplyWorkspaceEditParams
    {
        public string label { get; set; }

        public WorkspaceEdit edit { get; set; }

        [JsonPropertyName("metadata")]
        public WorkspaceEditMetadata metadata { get; set; }
    }

    class WorkspaceEditMetadata
    {
        public bool? IsRefactoring { get; set; }
    }
}
