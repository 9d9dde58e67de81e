/*
 * Types for file watching: the notification listing changed files, and registration options whose
 * watchers each pair a glob pattern with an optional watch kind.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    internal sealed class DidChangeWatchedFilesParams
    {
        [JsonPropertyName("changes")]
        public FileEvent[] Changes { get; set; }
    }

    internal sealed class DidChangeWatchedFilesRegistrationOptions
    {
        [JsonPropertyName("watchers")]
        public FileSystemWatcherPattern[] Watchers { get; set; }
    }

    internal sealed class FileSystemWatcherPattern
    {
        [JsonPropertyName("globPattern")]
        public string GlobPattern { get; set; }

        [JsonPropertyName("kind")]
        public WatchKind? Kind { get; set; }
    }
}
