/*
 * Request for inline completions that names a text document and a position in it; the attributes
 * fix the JSON keys to "textDocument" and "position".
 */
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.Protocol.Renvilia
{
    class ComposeInlineCompletionParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; } = null!;

        [JsonPropertyName("position")]
        public Position Position { get; set; }
    }
}
