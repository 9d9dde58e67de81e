using System;
using System.Text.Json.Serialization;

#nullable enable

namespace Renvilia.PHP.Manual.Model
{
    /// <summary>
    /// A function parameter description.
    /// </summary>
    public class FunctionParameter
    {
        /// <summary>
        /// Parameter name.
        /// </summary>
        [JsonPropertyName("n")]
        public string Name { get; set; } = null!;

        /// <summary>
        /// The localized summary of the parameter.
        /// </summary>
        /// <remarks>
        /// Provided by parameter annotations <c>@param</c>, <c>@global</c>.
        /// </remarks>
        [JsonPropertyName("d")]
        public LocalizedString? Summary { get; set; }

        /// <summary>
        /// Types of the parameter.
        /// </summary>
        [JsonPropertyName("t")]
        public string? Type { get; set; }

        /// <summary>
        /// Types described in the PHP source.
        /// </summary>
        [JsonPropertyName("h")]
        public string? TypeHint { get; set; }

        /// <summary>
        /// Whether the parameter is passed by reference.
        /// </summary>
        [JsonPropertyName("r")]
        public bool IsByRef { get; set; }

        /// <summary>
        /// Whether the parameter is variadic.
        /// </summary>
        [JsonPropertyName("...")]
        public bool IsVariadic { get; set; }

        /// <summary>
        /// Whether the parameter is optional.
        /// </summary>
        [JsonIgnore]
        public bool IsOptional => InitialValue != null;

        /// <summary>
        /// Parameter initial value.
        /// </summary>
        /// <remarks>
        /// Contains <c>null</c> if there is no default value.
        /// </remarks>
        [JsonPropertyName("v")]
        public string? InitialValue { get; set; }

        /// <summary>
        /// Annotations of the parameter in the PHP source code.
        /// </summary>
        [JsonPropertyName("an")]
        public string[]? Annotations { get; set; }
    }
}
