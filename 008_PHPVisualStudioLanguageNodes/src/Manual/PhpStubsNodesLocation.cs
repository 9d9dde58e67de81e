/*
 * Builds php.net manual URLs for library nodes and for PHP auto-global variables. Relative paths
 * have the form "<host>.<name>", with both parts passed through ManualUtils.F1HelpNormalizeName
 * and appended to the manual base address. TryGetHelpUri asks the base location first, then walks
 * outward through the node's enclosing scopes until one yields a path.
 */
using System;
using System.Linq;
using System.Text;
using Renvilia.PHP.Nodes;
using PHP.VisualStudio.Language.Nodes.Library;

namespace PHP.VisualStudio.Language.Nodes.Manual
{
    public sealed class PhpStubsNodesLocation : DefaultLibraryNodeLocation
    {
        static string RelativeUri(string host, string function)
        {
            return $"{ManualUtils.F1HelpNormalizeName(host)}.{ManualUtils.F1HelpNormalizeName(function)}";
        }

        internal static string GetHelpUrlInternal(string host, string function)
        {
            return GetHelpUrlInternal(RelativeUri(host, function));
        }

        internal static string GetHelpUrlInternal(string relativeUri)
        {
            return "https://www.php.net/manual/" + relativeUri;
        }

        public override INodeSpan GetNodeSpan(INode node)
        {
            // Try to get the span from the node itself
            var libNode = node as BaseLibraryNode;
            // Only library nodes carry a span; any other node gets null.
            return (libNode != null) ? new LibraryNodeSpan(libNode) : null;
        }

        public override bool TryGetHelpUri(INode node, out string uri)
        {
            if (base.TryGetHelpUri(node, out uri)) return true;

            var libNode = (node as BaseLibraryNode)?.LibraryNode;


            string relativeUri = null;
            // Each pass moves to the enclosing scope, so a node with no path of its own uses its
            // container's path. The loop also stops once a path is found or the scope is not a
            // library node.
            for (var currentNode = node as BaseLibraryNode; currentNode != null && relativeUri == null; currentNode = currentNode.Scope as BaseLibraryNode)
            {
                int modifiedHash;

                // Cached projects contains normalized uris already, loaded projects must be calculated on demand
                if (currentNode.TryGetUri(out relativeUri, out modifiedHash))
                    continue;

                if (currentNode is ITypeNode typeNode)
                    relativeUri = RelativeUri("class", typeNode.Name);
                else if (currentNode is IFunctionNode functionNode)
                {
                    // Type members are filed under their declaring type, for example scope
                    // "DateTime" and method "format" give "DateTime.format" before normalization.
                    if (currentNode is Renvilia.PHP.Nodes.Tables.ITableTypeMember)
                    {
                        relativeUri = RelativeUri(currentNode.Scope.Name, currentNode.Name);
                    }
                    else
                    {
                        relativeUri = RelativeUri("function", functionNode.Name);
                    }
                }
                else if (currentNode is IConstantNode constantNode)
                {
                    if (!(currentNode is Renvilia.PHP.Nodes.Tables.ITableTypeMember))
                    {
                        // Global constants are looked up in the manual resource table by lowercase
                        // name. A hit returns at once as a full URL, without going through
                        // RelativeUri. Class constants fall through and the search moves on to the
                        // enclosing type.
                        uri = Resources.PhpManual.ResourceManager.GetString($"php_const_{currentNode.Name.ToLowerInvariant()}_url", Resources.PhpManual.Culture);
                        if (uri != null)
                        {
                            return true;
                        }
                    }
                }
            }

            if (relativeUri != null)
            {
                uri = $"https://www.php.net/manual/{relativeUri}";

                return true;
            }

            // If no path was found, the result comes from the base location.
            return base.TryGetHelpUri(node, out uri);
        }

        public static string GetAutoGlobalVarHelpUrl(string varName)
        {
            var varNameNormalized = GetAutoGlobalVarName(varName);

            return GetHelpUrlInternal("reserved.variables", varNameNormalized);
        }

        internal static string GetAutoGlobalVarName(string varName)
        {
            if (varName == null)
                return string.Empty;

            // Case, hyphens and underscores are removed, so "_COOKIE" becomes "cookie" and then
            // maps to "cookies". "_SERVER" becomes "server" and is kept as is.
            varName = varName.ToLowerInvariant().Replace("-", "").Replace("_", "");
            switch (varName)
            {
                case "env": return "environment";
                case "cookie": return "cookies";
                default: return varName;
            }
        }
    }
}
