/*
 * Data shapes for a rename-file operation and its options, serialised with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Renvilia.LanguageServer.Protocol
{

    class RenameFile
    {
        /// <summary>
        /// The private setter keeps the kind fixed at "rename" for code outside the class.
        /// </summary>
        [JsonPropertyName("kind")]
        public string kind { get; private set; } = "rename";

        /// <summary>
        /// oldUri and newUri have no JsonPropertyName, so they serialise under their own camel-case
        /// names.
        /// </summary>
        public string oldUri { get; set; }

        public string newUri { get; set; }

        [JsonPropertyName("options")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public RenameFileOptions options { get; set; }

        [JsonPropertyName("annotationId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string AnnotationId { get; set; }
    }

    class RenameFileOptions
    {
        /// <summary>
        /// Overwrite existing file. Overwrite wins over `ignoreIfExists`
        /// </summary>
        public bool? overwrite { get; set; }

        /// <summary>
        /// Ignore if exists.
        /// </summary>
        public bool? ignoreIfExists { get; set; }
    }
}
