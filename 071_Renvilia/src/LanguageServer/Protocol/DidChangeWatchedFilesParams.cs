/*
 * Carries the array of file events reported for watched files.
 */
using Newtonsoft.Json;

namespace Renvilia.LanguageServer.Protocol
{
    [JsonObject]
    class DidChangeWatchedFilesParams
    {
        [JsonProperty("changes")]
        public FileEvent[] Changes { get; set; }
    }
}
