using System.Collections.Generic;
using System.Text.Json;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    // keep these classes compatible with .net core 3.1
    internal sealed class IdeJsonModel
    {
        /// <summary>
        /// The options require exact key case, so the lowercase property names must stay as they
        /// are. Trailing commas and comments in the file are tolerated.
        /// </summary>
        internal static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = false,
            ReadCommentHandling = JsonCommentHandling.Skip,
        };

        /// <summary>
        /// All completions in received project.
        /// </summary>
        public List<CompletionModel> completions { get; set; }
        /// <summary>
        /// Model of blade directives.
        /// </summary>
        public BladeModel blade { get; set; }

        /// <summary>
        /// Treats a file with neither completions nor a blade section as having no settings.
        /// </summary>
        internal bool IsEmpty => (completions == null || completions.Count == 0) && blade == null;
    }
}
