using System.Text.Json.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Blade
{
    /// <summary>
    /// Represents the yield or section section item.
    /// </summary>
    public struct BladeSectionMeta
    {
        /// <summary>
        /// The JSON key is "name" although the property is SectionName, so renaming the property
        /// does not change the serialized form.
        /// </summary>
        [JsonPropertyName("name")]
        public string SectionName
        {
            get;
            set;
        }

        public BladeSectionMeta(string name) => SectionName = name;
    }
}
