/*
 * Passes a node's source span to the go-to-definition helper, or null when the node has no span.
 */
using Renvilia.PHP.Nodes;

namespace PHP.VisualStudio.Language.Navigation
{
    public static class NavigationFactory
    {
		public static void GoToDef(INode node)
		{
			NavigationHelpers.GoToDef((node as INodeWithSpan)?.NodeSpan);
		}
	}
}
