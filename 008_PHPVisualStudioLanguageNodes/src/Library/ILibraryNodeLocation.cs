/*
 * Maps library nodes to source spans and, where one exists, to a help URI.
 */
using Renvilia.PHP.Nodes;
using Renvilia.Text;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    public interface ILibraryNodeLocation
    {
        INodeSpan GetNodeSpan(INode node);

        bool TryGetHelpUri(INode node, out string uri);
    }
}
