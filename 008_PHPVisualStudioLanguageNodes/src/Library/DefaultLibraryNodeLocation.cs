using Renvilia.PHP.Nodes;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// <see cref="ILibraryNodeLocation"/> implementation that preserves w/o any change.
    /// </summary>
    public class DefaultLibraryNodeLocation : ILibraryNodeLocation
    {
        /// <summary>
        /// Does not make any changes, just returns the value read from source.
        /// </summary>
        public virtual bool TryGetHelpUri(INode node, out string uri)
        {
            uri = null;

            if (node is Ast.BaseAstNode lnode)
            {
                uri = lnode.F1HelpUrl;
            }

            // SeeAlso is used only when F1HelpUrl gave nothing. It must parse as an absolute URI
            // and contain no spaces.
            if (uri == null && node is INodeWithSeeAlso lnode2)
            {
                // make sure to return valid URIs only
                if (lnode2.SeeAlso != null &&
                    System.Uri.TryCreate(lnode2.SeeAlso, System.UriKind.Absolute, out var u) &&
                    lnode2.SeeAlso.IndexOf(' ') == -1 &&
                    u.IsAbsoluteUri)
                {
                    uri = u.AbsoluteUri;
                    return true;
                }
            }

            return uri != null;
        }

        /// <summary>
        /// Does not make any changes, returns <see cref="INodeSpan"/> from <paramref name="node"/> or <c>null</c> if not available.
        /// </summary>
        public virtual INodeSpan GetNodeSpan(INode node)
        {
            if (node is Ast.BaseAstNode lnode)
            {
                return lnode.NodeSpan;
            }

            return null;
        }
    }
}
