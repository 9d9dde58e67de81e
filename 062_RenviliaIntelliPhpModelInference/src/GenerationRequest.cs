using System.Collections.Generic;

namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// The contexts to complete, one completion batch row each.
    /// </summary>
    public class GenerationRequest
    {
        /// <summary>
        /// The text before the cursor, one entry per row.
        /// </summary>
        public List<string?> Contexts { get; set; } = new();

        /// <summary>
        /// More text placed before each context, or null; a null or empty entry leaves its row with the plain context.
        /// </summary>
        public List<string?>? ExtendedContexts { get; set; }

        /// <summary>
        /// Whether the response carries the timings and the input tokens.
        /// </summary>
        public bool EnableDebugInfo { get; set; }
    }
}
