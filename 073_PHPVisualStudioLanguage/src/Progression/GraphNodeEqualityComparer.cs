/*
 * Compares graph nodes by their Id alone, through one shared instance created with the class, so
 * nodes with equal ids count as the same key in hashed collections.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.GraphModel;

namespace PHP.VisualStudio.Language.Progression
{
    internal sealed class GraphNodeEqualityComparer : IEqualityComparer<GraphNode>
    {
        public static readonly GraphNodeEqualityComparer Singleton = new GraphNodeEqualityComparer();

        private GraphNodeEqualityComparer()
        {
        }

        public bool Equals(GraphNode x, GraphNode y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(GraphNode obj)
        {
            return obj?.Id.GetHashCode() ?? 0;
        }
    }
}
