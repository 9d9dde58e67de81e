/*
 * A watched-file change from the client that can be turned into a folder-change event.
 * ToFolderContentChangedEventArgs maps Changed, Created and Deleted one to one, and any other
 * change type to the event type value -1.
 */
using Renvilia.LanguageServer.TextDocument;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    class FileEvent
    {
        [JsonPropertyName("uri")]
        public string Uri { get; set; }

        [JsonPropertyName("type")]
        public FileChangeType Type { get; set; }

        public FolderContentChangedEventArgs ToFolderContentChangedEventArgs()
        {
            var eventType = Type switch
            {
                FileChangeType.Changed => FolderContentChangedEventArgs.EventType.Changed,
                FileChangeType.Created => FolderContentChangedEventArgs.EventType.Created,
                FileChangeType.Deleted => FolderContentChangedEventArgs.EventType.Deleted,
                _ => (FolderContentChangedEventArgs.EventType)(-1)
            };

            // The event gets the local file path when the URI converts to one; otherwise it gets
            // the URI string unchanged.
            return new FolderContentChangedEventArgs(eventType, new ClientUri(Uri).TryGetLocalPath(out var path) ? path : Uri);
        }

    }
}
