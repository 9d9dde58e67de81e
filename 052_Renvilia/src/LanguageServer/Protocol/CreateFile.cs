/*
 * Data shapes for a create-file operation and its options, serialised with System.Text.Json under
 * the property names the attributes give.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{

    /// <summary>
    /// JsonIgnoreCondition.Never writes both flags even when they are null, so an unset flag
    /// appears as null instead of being left out.
    /// </summary>
    class CreateFileOptions
    {
        /// <summary>
        /// Overwrite existing file. Overwrite wins over `ignoreIfExists`
        /// </summary>
        [JsonPropertyName("overwrite")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public bool? Overwrite { get; set; }

        /// <summary>
        /// Ignore if exists.
        /// </summary>
        [JsonPropertyName("ignoreIfExists")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public bool? IgnoreIfExists { get; set; }
    }

    // Create file operation
    class CreateFile
    {
        /// <summary>
        /// Defaults to "create", so a new instance names its kind without the caller setting it.
        /// </summary>
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "create";

        [JsonPropertyName("uri")]
        public string Uri { get; set; }

        [JsonPropertyName("options")]
        public CreateFileOptions Options { get; set; }

        [JsonPropertyName("annotationId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string AnnotationId { get; set; }
    }
}
