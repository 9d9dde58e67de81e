using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Params used by <see cref="Feature.CodeLens"/>.
    /// </summary>
    class CodeLensParams
    {
        [JsonPropertyName("textDocument")]
        public TextDocumentIdentifier TextDocument { get; set; }
    }
}
