/*
 * Mutable value record holding one flame graph node with its category, weight and memory.
 */
using Renvilia.VisualStudio.Profiler.Categories;

namespace Renvilia.VisualStudio.Profiler.ViewWindow.TimelineControl
{
    public struct FlameGraphElement
    {
        /// <summary>
        /// Typed as object, so readers must cast it back to the node type.
        /// </summary>
        public object Node;
        public CategoriesEnum Category;
        public long Weight;
        public long Memory;
    }
}
