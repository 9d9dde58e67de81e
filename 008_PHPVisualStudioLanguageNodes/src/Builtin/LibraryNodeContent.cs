#nullable enable

using Renvilia.Php.Manual.Model.Specialized;
using Renvilia.PHP.Manual.Model;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    /// <summary>
    /// The stub content.
    /// </summary>
    internal class LibraryNodeContent : Content
    {
        /// <summary>
        /// Writer options omit null collections and read-only properties, so a cached stub stores
        /// only what was populated and reads back as the same model.
        /// </summary>
        internal static readonly JsonSerializerOptions s_JsonWriteOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            IgnoreReadOnlyProperties = true,
            IgnoreNullValues = true
        };
        /// <summary>
        /// Reader options accept comments and trailing commas, so hand-edited stub JSON still
        /// parses.
        /// </summary>
        internal static readonly JsonSerializerOptions s_JsonReadOptions = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            IgnoreReadOnlyProperties = true,
        };

        /// <summary>
        /// One converter instance is shared by both option sets, so qualified names are written in
        /// the form the reader expects. Converters must be added before either options object is
        /// first used by the serializer.
        /// </summary>
        static LibraryNodeContent()
        {
            var conv = new QualifiedNameConverter();
            s_JsonReadOptions.Converters.Add(conv);
            s_JsonWriteOptions.Converters.Add(conv);
        }

        /// <summary>
        /// The version of the JSON schema.
        /// Used to invalidate cached models on the client side.
        /// </summary>
        public int nodes_v { get; set; }

        /// <summary>
        /// Associations of constant names to values.
        /// </summary>
        [JsonPropertyName("configs")]
        public Dictionary<string, string>? configs { get; set; }

        /// <summary>
        /// The language translations used in this module.
        /// </summary>
        [JsonPropertyName("lang")]
        public Dictionary<string, string>? LangIds { get; set; }

        /// <summary>
        /// Stores blade components provided by the module.
        /// </summary>
        [JsonPropertyName("blade-components")]
        public List<BladeComponentMeta>? Components { get; set; }

        /// <summary>
        /// Stores Laravel Routes.
        /// </summary>
        [JsonPropertyName("laravel-routes")]
        public List<LaravelRoute>? Routes { get; set; }
    }
}
