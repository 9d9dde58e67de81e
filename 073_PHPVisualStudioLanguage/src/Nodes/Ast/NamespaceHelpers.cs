/*
 * Returns the PHP namespace name of an AST node that carries a qualified name, and an empty string
 * for any other node, including null.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    /// <summary>
    /// Collection of AST node helpers.
    /// </summary>
    internal static class NamespaceHelpers
    {
        public static string GetNamespaceName(INode node)
        {
            var qname = node as INodeWithQualifiedName;
            if (qname != null)
            {
                return qname.QualifiedName.NamespacePhpName;
            }

            return string.Empty;
        }
    }
}
