/*
 * Parameters of the initialize request, naming the workspace root both as a path and as a URI,
 * plus an optional array of workspace folders. Initialization options and client capabilities are
 * kept as raw JObject trees and are read by key later instead of being bound to typed classes.
 * ProcessId is nullable, so an absent or null id deserializes as null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class InitializeParams
    {
        [JsonProperty("processId")]
        public int? ProcessId { get; set; }

        [JsonProperty("rootPath")]
        public string RootPath { get; set; }

        [JsonProperty("rootUri")]
        public string RootUri { get; set; }

        [JsonProperty("initializationOptions")]
        public JObject InitializationOptions { get; set; }

        [JsonProperty("capabilities")]
        public JObject Capabilities { get; set; }

        [JsonProperty("trace")]
        public string Trace { get; set; }

        [JsonProperty("workspaceFolders")]
        public WorkspaceFolder[] WorkspaceFolders { get; set; }
    }
}
