using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    /// <summary>
    /// Search options for a completion rule. Fields that are absent in the JSON stay null, or false
    /// for recursive.
    /// </summary>
    internal sealed class OptionsModel
    {
        /// <summary>
        /// Path from where would translation files be searched.
        /// </summary>
        public string directory { get; set; }
        /// <summary>
        /// Suffix to clear out.
        /// </summary>
        public string suffixToClear { get; set; }
        /// <summary>
        /// If more directories, list of relative paths inside the project.
        /// </summary>
        public List<string> directories { get; set; }
        /// <summary>
        /// Whether to search folders from <see cref="directories"/> recursively.
        /// </summary>
        public bool recursive { get; set; }
        /// <summary>
        /// Prefix to add to key names.
        /// </summary>
        public string prefix { get; set; }
        /// <summary>
        /// Array of strings to suggest.
        /// </summary>
        public List<string> strings { get; set; }
        /// <summary>
        /// In case of returned elements, to filter elements with modifiers (for example @deprecated or @todo) for specific field.
        /// </summary>
        public FieldsFilterModel fieldsFilter { get; set; }
    }
}
