using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.Protocol
{
    /// <summary>
    /// Result of a semantic tokens request: five integers per token (delta line, delta start
    /// character, length, token type, token modifiers).
    /// </summary>
    sealed class SemanticTokens
    {
        public uint[] data { get; set; }
    }

    sealed class SemanticTokensParams : WorkDoneProgressParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }
    }

    sealed class SemanticTokensRangeParams : WorkDoneProgressParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }

        /// <summary>
        /// The range the semantic tokens are requested for.
        /// </summary>
        [JsonPropertyName("range")]
        public Range Range { get; set; }
    }
}
