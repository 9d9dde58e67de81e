using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Value-object describing what options formatting should use.
    /// </summary>
    class FormattingOptions
    {
        /// <summary>
        /// Size of a tab in spaces.
        /// </summary>
        [JsonPropertyName("tabSize")]
        public int TabSize { get; set; }

        /// <summary>
        /// Prefer spaces over tabs.
        /// </summary>
        [JsonPropertyName("insertSpaces")]
        public bool InsertSpaces { get; set; }

        /// <summary>
        /// These options are nullable because clients may omit them; null means unspecified.
        /// </summary>
        [JsonPropertyName("trimTrailingWhitespace")]
        public bool? TrimTrailingWhitespace { get; set; }

        [JsonPropertyName("insertFinalNewline")]
        public bool? InsertFinalNewline { get; set; }

        [JsonPropertyName("trimFinalNewlines")]
        public bool? TrimFinalNewlines { get; set; }

        [JsonPropertyName("eol")]
        public EndOfLine? EndOfLine { get; set; }
    }
}
