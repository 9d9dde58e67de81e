using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.PHP.Utilities;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Inline completion parameters for LSP textDocument/inlineCompletion
    /// </summary>
    public class InlineCompletionParams : TextDocumentPositionParams { }

    /// <summary>
    /// Additional information about the context in which inline completions were requested
    /// </summary>
    public class InlineCompletionContext
    {
        /// <summary>
        /// How the inline completion was triggered
        /// </summary>
        [JsonPropertyName("triggerKind")]
        public InlineCompletionTriggerKind TriggerKind { get; set; }

        /// <summary>
        /// Information about the currently selected item in the completion list, if any
        /// </summary>
        [JsonPropertyName("selectedCompletionInfo")]
        public SelectedCompletionInfo SelectedCompletionInfo { get; set; }
    }

    /// <summary>
    /// A list of inline completion items returned by the server
    /// </summary>
    public class InlineCompletionList
    {
        /// <summary>
        /// List of inline completion items
        /// </summary>
        [JsonPropertyName("items")]
        public IList<InlineCompletionItem> Items { get; set; } = [];
    }

    /// <summary>
    /// An inline completion item, e.g. a suggested code snippet to be inserted at the cursor
    /// </summary>
    public class InlineCompletionItem
    {
        /// <summary>
        /// The text to insert at the cursor position
        /// </summary>
        [JsonPropertyName("insertText")]
        public string InsertText { get; set; }

        /// <summary>
        /// An optional filter text to determine if this item should be shown when the user types
        /// </summary>
        [JsonPropertyName("filterText")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FilterText { get; set; }

        /// <summary>
        /// An optional range to replace instead of inserting at the cursor
        /// </summary>
        [JsonPropertyName("range")]
        public Range? Range { get; set; }

        /// <summary>
        /// An optional command to be executed after insertion
        /// </summary>
        [JsonPropertyName("command")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Command? Command { get; set; }
    }
}
