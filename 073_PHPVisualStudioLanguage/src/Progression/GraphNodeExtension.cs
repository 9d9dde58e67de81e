using Microsoft.VisualStudio.GraphModel;

namespace PHP.VisualStudio.Language.Progression
{
    /// <summary>
    /// Helpers over graph nodes.
    /// </summary>
    internal static class GraphNodeExtension
    {
        /// <summary>
        /// The label of <paramref name="node"/>, or its id when it has no label.
        /// </summary>
        public static string NodeLabel(GraphNode node) => string.IsNullOrEmpty(node?.Label) ? node?.Id?.ToString() : node.Label;
    }
}
