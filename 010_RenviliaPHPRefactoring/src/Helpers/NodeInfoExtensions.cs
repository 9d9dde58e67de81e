/*
 * Tests whether the node's kind has the private flag bit set.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;

namespace Renvilia.PHP.Refactoring.Helpers
{
    internal static class NodeInfoExtensions
    {
        public static bool IsPrivate(this INodeInfo node)
        {
            return (node.NodeKind & NodeKind.Property_PrivateFlag) != 0;
        }
    }
}
