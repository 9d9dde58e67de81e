using Renvilia.Php.Manual.Model.Specialized;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

#nullable enable

namespace Renvilia.PHP.Manual.Model
{
    /// <summary>
    /// Serialized semantic model.
    /// </summary>
    public class Content
    {
        /// <summary>
        /// Target version of this manual file, e.g. <c>8.1</c>.
        /// </summary>
        [JsonPropertyName("v")]
        public string? PhpVersion { get; set; }

        /// <summary>
        /// Returns <see langword="true" /> if this document is prefered over other versions.
        /// </summary>
        [JsonIgnore]
        public bool IsPrefered { get; set; }

        /// <summary>
        /// Gets the list of function definitions.
        /// </summary>
        [JsonPropertyName("f")]
        public List<Function>? Functions { get; set; }

        /// <summary>
        /// Gets the list of constant declarations.
        /// </summary>
        [JsonPropertyName("c")]
        public List<ConstantOrProperty>? Constants { get; set; }

        /// <summary>
        /// Gets the list of type definitions.
        /// </summary>
        [JsonPropertyName("t")]
        public List<Type>? Types { get; set; }

        /// <summary>
        /// Gets class aliases.
        /// </summary>
        [JsonPropertyName("a")]
        public List<ClassAlias>? ClassAliases { get; set; }

        /// <summary>
        /// Gets the collection of service definitions.
        /// </summary>
        [JsonPropertyName("s")]
        public List<ServiceDefinition>? Services { get; set; }
    }
}
