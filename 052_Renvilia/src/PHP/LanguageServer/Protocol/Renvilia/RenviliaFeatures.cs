using System.Text.Json.Serialization;

namespace Renvilia.PHP.LanguageServer.Protocol.Renvilia
{
    /// <summary>
    /// <c>renvilia/features</c> request parameters; a null or empty filter asks for every feature.
    /// </summary>
    sealed class RenviliaFeaturesRequest
    {
        public string filter { get; set; }
    }

    sealed class RenviliaFeaturesResponse
    {
        public RenviliaFeature[] features { get; set; }
    }

    /// <summary>
    /// One feature of the server as the client lists it.
    /// </summary>
    sealed class RenviliaFeature
    {
        public string title { get; set; }
        public string subtitle { get; set; }
        public string uri { get; set; }
        public bool enabled { get; set; }

        /// <summary>
        /// The feature requires a premium license.
        /// </summary>
        [JsonPropertyName("isPaid")]
        public bool IsPaid { get; set; }
    }

    /// <summary>
    /// A convention (editorconfig rule) the server understands, listed by <c>renvilia/conventions</c>.
    /// </summary>
    sealed class RenviliaConvention
    {
        [JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// The values the rule accepts; null for rules that take free values.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonPropertyName("values")]
        public string[] Values { get; set; }
    }
}
