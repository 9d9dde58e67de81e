using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    /// <summary>
    /// Contains field modifiers, and the element to filter fields for.
    /// </summary>
    internal class FieldsFilterModel
    {
        /// <summary>
        /// Where from to fetch tags and names from.
        /// </summary>
        /// <example>Name and Tags will be fetched from Element properties.</example>
        public string fetch { get; set; } = "all";
        /// <summary>
        /// The modifier expected from each field (multiple allowed, at least one has to be matched).
        /// </summary>
        /// <example>@todo, @deprecated</example>
        public List<string> modifier { get; set; }
    }
}
