using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.PHP.LanguageServer.Protocol.Renvilia
{
    class RenviliaInlineCompletion
    {
        [JsonPropertyName("value")]
        public string Value { get; set; } = null!;

        /// <summary>
        /// The global:: prefix makes the name resolve from the root namespace rather than inside
        /// the enclosing Renvilia namespace.
        /// </summary>
        [JsonPropertyName("range")]
        public global::Renvilia.LanguageServer.Protocol.Range Range { get; set; }
    }
}
