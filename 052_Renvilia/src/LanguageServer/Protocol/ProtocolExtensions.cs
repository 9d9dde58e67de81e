using System;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Values follow the protocol numbering, which starts at 1.
    /// </summary>
    enum CodeActionTriggerKind
    {
        Invoked = 1,
        Automatic = 2,
    }

    /// <summary>
    /// How a completion was triggered.
    /// </summary>
    public enum CompletionTriggerKind
    {
        Invoked = 1,
        TriggerCharacter = 2,
        TriggerForIncompleteCompletions = 3,
    }

    /// <summary>
    /// The kind of a file change event.
    /// </summary>
    enum FileChangeType
    {
        Created = 1,
        Changed = 2,
        Deleted = 3,
    }

    /// <summary>
    /// The kind of an inlay hint.
    /// </summary>
    public enum InlayHintKind
    {
        Type = 1,
        Parameter = 2,
    }

    /// <summary>
    /// Kinds of file system changes to watch for.
    /// </summary>
    [Flags]
    public enum WatchKind : uint
    {
        /// <summary>
        /// Bit flags; All is 7 and covers every kind.
        /// </summary>
        Create = 1,
        Change = 2,
        Delete = 4,
        All = Create | Change | Delete,
    }
}
