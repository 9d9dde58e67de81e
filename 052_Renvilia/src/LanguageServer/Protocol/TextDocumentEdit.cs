/*
 * Pairs a document identifier with the edits to apply to it, as one entry of a workspace edit's
 * document changes.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{

    class TextDocumentEdit
    {
        public TextDocumentEdit() { }

        /// <summary>
        /// Wraps a single edit in a one-element array and delegates to the array constructor.
        /// </summary>
        public TextDocumentEdit(string uri, AnnotatedAndSnippetTextEdit edit)
            : this(uri, new[] { edit })
        { }

        public TextDocumentEdit(string uri, AnnotatedAndSnippetTextEdit[] edits)
        {
            // Only the uri is set; the version keeps its default.
            TextDocument = new OptionalVersionedTextDocumentIdentifier() { Uri = uri };
            Edits = edits;
        }

        [JsonPropertyName("textDocument")]
        public OptionalVersionedTextDocumentIdentifier TextDocument { get; set; }

        /// <summary>
        /// The edits to be applied.
        /// </summary>
        [JsonPropertyName("edits")]
        public AnnotatedAndSnippetTextEdit[] Edits { get; set; }
    }
}
