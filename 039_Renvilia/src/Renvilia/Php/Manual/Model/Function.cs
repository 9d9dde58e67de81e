using System.Collections.Generic;
using System.Text.Json.Serialization;

#nullable enable

namespace Renvilia.PHP.Manual.Model
{
    /// <summary>
    /// Function description.
    /// </summary>
    public class Function : Member
    {
        /// <summary>
        /// Parameter descriptions.
        /// </summary>
        /// <remarks>
        /// Provided by the source code and descriptions by parameter annotations <c>@param</c>, <c>@global</c>.
        /// </remarks>
        [JsonPropertyName("p")]
        public FunctionParameter[]? Parameters { get; set; }

        /// <summary>
        /// Types of the return value.
        /// </summary>
        [JsonPropertyName("t")]
        public string? ReturnType { get; set; }

        /// <summary>
        /// Types described in the PHP source.
        /// </summary>
        [JsonPropertyName("h")]
        public string? ReturnTypeHint { get; set; }

        /// <summary>
        /// The localized summary of the return value.
        /// </summary>
        /// <remarks>
        /// Provided by return annotations <c>@return</c>.
        /// </remarks>
        [JsonPropertyName("r")]
        public LocalizedString? ReturnSummary { get; set; }

        /// <summary>
        /// Native extension name.
        /// </summary>
        [JsonPropertyName("e")]
        public string? Extension { get; set; }

        /// <summary>
        /// Member name, if the member is an alias to another member.
        /// </summary>
        [JsonPropertyName("k")]
        public string? Alias { get; set; }

        /// <summary>
        /// Exceptions thrown by the method.
        /// </summary>
        /// <remarks>
        /// Provided by exceptions annotations <c>@throws</c>.
        /// </remarks>
        [JsonPropertyName("throws")]
        public Dictionary<string, LocalizedString>? Throws { get; set; }
    }
}
