namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    /// <summary>
    /// One component entry from the IDE settings JSON; property names match the JSON keys exactly.
    /// </summary>
    internal sealed class BladeComponentItemModel
    {
        /// <summary>
        /// Component name.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Class name, or namespace.
        /// </summary>
        public string className { get; set; }
    }
}
