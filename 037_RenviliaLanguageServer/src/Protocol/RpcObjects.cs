using Renvilia.LanguageServer.Protocol;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Completion item tags.
    /// </summary>
    public enum CompletionItemTag
    {
        /// <summary>
        /// Render a completion as obsolete, usually using a strike-out.
        /// </summary>
        Deprecated = 1,
    }

    /// <summary>
    /// Defines how to interpret the insert text in a completion item.
    /// </summary>
    public enum InsertTextFormat
    {
        /// <summary>
        /// Sets default value based on context.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// The primary text to be inserted is treated as a plain string.
        /// </summary>
        PlainText = 1,

        /// <summary>
        /// The primary text to be inserted is treated as a VS snippet which
        /// allows for place holders, tab stops, etc.
        /// </summary>
        Snippet = 2,

        /// <summary>
        /// Default format, the same as <see cref="PlainText"/>.
        /// </summary>
        Default = PlainText,
    }

    /// <summary>
    /// The diagnostic's severity.
    /// </summary>
    public enum DiagnosticSeverity
    {
        /// <summary>
        /// Extension, the diagnostic is ignored.
        /// </summary>
        Ignored = -1,//Extension

        /// <summary>
        /// No severity: the diagnostic is turned off (same as <see cref="Ignored"/>).
        /// </summary>
        None = Ignored,
        
        /// <summary>
        /// Reports an error.
        /// </summary>
        Error = 1,

        /// <summary>
        /// Reports a warning.
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Reports an information.
        /// </summary>
        Information = 3,

        /// <summary>
        /// Reports a hint.
        /// </summary>
        Hint = 4,
    }

    /// <summary>
    /// The diagnostic tags.
    /// </summary>
    /// <since>3.15.0</since>
    public enum DiagnosticTag
    {
        /// <summary>
        /// Unused or unnecessary code.
        /// </summary>
        Unnecessary = 1,

        /// <summary>
        /// Deprecated or obsolete code.
        /// </summary>
        Deprecated = 2,
    }

    /// <summary>
    /// Symbol tags.
    /// </summary>
    /// <since>3.16.0</since>
    public enum SymbolTag
    {
        /// <summary>
        /// Render a symbol as obsolete, usually using a strike-out.
        /// </summary>
        Deprecated = 1,
    }

    /// <summary>
    /// Numeric values go over the wire as-is, so existing values must never be renumbered.
    /// </summary>
    public enum TextDocumentSyncKind
    {
        /// <summary>
        /// Documents should not be synced at all.
        /// </summary>
        None = 0,

        /// <summary>
        /// Documents are synced by always sending the full content/text of the document.
        /// </summary>
        Full = 1,

        /// <summary>
        /// Documents are synced by sending the full content of the document on open.
        /// After that only incremental updates to the document are send.
        /// </summary>
        Incremental = 2,
    }

    /// <summary>
    /// Values are compared by their number as received from the client, so they must stay fixed.
    /// </summary>
    public enum InlineCompletionTriggerKind
    {
        /// <summary>
        /// Completion was triggered explicitly by a user gesture.
        /// </summary>
        Invoked = 1,
        
        /// <summary>
        /// Completion was triggered automatically while editing.
        /// </summary>
        Automatic = 2,
    }
}
