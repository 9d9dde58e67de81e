using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model
{
    /// <summary>
    /// Wraps the component list so it nests under the "components" key in the JSON.
    /// </summary>
    internal sealed class BladeComponentsModel
    {
        /// <summary>
        /// List of the components.
        /// </summary>
        public List<BladeComponentItemModel> list { get; set; }
    }
}
