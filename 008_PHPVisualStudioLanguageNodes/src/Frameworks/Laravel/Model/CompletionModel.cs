using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    /// <summary>
    /// One completion rule. The lowercase property names are the JSON keys, and matching is
    /// case-sensitive.
    /// </summary>
    internal sealed class CompletionModel
    {
        /// <summary>
        /// The place where the element can be discovered.
        /// </summary>
        public string complete { get; set; }
        /// <summary>
        /// Parameters of the search.
        /// </summary>
        public OptionsModel options { get; set; }
        /// <summary>
        /// Optional conditions.
        /// </summary>
        public List<ConditionModel> condition { get; set; }
    }
}
