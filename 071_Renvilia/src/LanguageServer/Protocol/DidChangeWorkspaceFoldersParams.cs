using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DidChangeWorkspaceFoldersParams
    {
        /// <summary>
        /// The folders that were added to and removed from the workspace.
        /// </summary>
        [JsonProperty("event")]
        public WorkspaceFoldersChangeEvent Event { get; set; }
    }
}
