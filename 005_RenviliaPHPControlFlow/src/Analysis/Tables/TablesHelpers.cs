using System.Collections.Generic;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    /// <summary>
    /// Helpers to deal with IMergedTableNode.
    /// </summary>
    public static class TablesHelpers
    {
        /// <summary>
        /// For each IMergedTableNode it iterates all nodes and enumerates applies expected contract.
        /// </summary>
        public static bool TryGetNodeContract<TContract>(this object node, out TContract contract) where TContract : class
        {
            // A node that itself implements the contract is returned before looking inside a
            // merged node.
            if ((contract = node as TContract) != null)
            {
                return true;
            }

            // Merged nodes are searched depth first in declaration order, recursing into nested
            // merged nodes, and the first match is returned.
            if (node is IMergedTableNode mergedNode)
            {
                for (int i = 0; i < mergedNode.Count; i++)
                {
                    if (TryGetNodeContract(mergedNode[i], out contract))
                    {
                        return true;
                    }
                }
            }

            // Contract is null here, whether the node is merged or not.
            return false;
        }

        /// <summary>
        /// The nodes a table entry stands for: the nodes of an IMergedTableNode, the entry itself
        /// when it is a node, and nothing for <c>null</c>.
        /// </summary>
        public static IEnumerable<INode> Split(this object node)
        {
            if (node is IMergedTableNode mergedNode)
            {
                return mergedNode.Nodes;
            }

            return node is INode single ? new[] { single } : System.Array.Empty<INode>();
        }
    }
}
