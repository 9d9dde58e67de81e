using System;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// A change of a file under a watched folder.
    /// </summary>
    public class FolderContentChangedEventArgs : EventArgs
    {
        public enum EventType
        {
            Created,
            Changed,
            Deleted,

            // the names used by older callers
            Added = Created,
            Modified = Changed,
            Removed = Deleted,
        }

        /// <summary>
        /// What happened to the file.
        /// </summary>
        public EventType Type { get; }

        /// <summary>
        /// Full path of the file.
        /// </summary>
        public string FullPath { get; }

        public FolderContentChangedEventArgs(EventType type, string fullPath)
        {
            Type = type;
            FullPath = fullPath ?? throw new ArgumentNullException(nameof(fullPath));
        }
    }
}
