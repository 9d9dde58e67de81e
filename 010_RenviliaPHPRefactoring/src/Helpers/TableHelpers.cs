/*
 * Turns a function table entry into source references. A merged entry is flattened recursively
 * into its member nodes. An entry backed by an AST element yields one declaration reference at
 * that element's span, in the file that owns it. Any other entry yields nothing.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using System.Collections.Generic;

namespace Renvilia.PHP.Refactoring.Helpers
{
    internal static class TableHelpers
    {
        /// <summary>
        /// Resolve all node references from collection node.
        /// </summary>
        public static IEnumerable<NodeReference> ResolveReferences(this ITableFunction node)
        {
            // The recursion also flattens merged entries nested inside merged entries. Because the
            // method is an iterator, none of this runs until the caller enumerates the result.
            if (node is Renvilia.PHP.ControlFlow.Analysis.Tables.MergedFunction merged)
            {
                foreach (var n in merged.Nodes)
                {
                    foreach (var y in ResolveReferences(n))
                    {
                        yield return y;
                    }
                }
                yield break;
            }

            if (node is INodeWithElement withelement)
            {
                var element = withelement.Element;
                if (element != null)
                {
                    if (node is BaseAstNode astnode)
                    {
                        // The file is taken from the root of the AST node. The "as" cast yields
                        // null when that root is not an IFileInfo.
                        var file = NodeHelpers.GetRoot(astnode) as IFileInfo;
                        yield return new NodeReference(
                                element.Span,
                                file,
                                element,
                                safe: true, isDeclaration: true, hasDollarPrefix: false, aliasedName: false);
                    }
                }
            }
        }
    }
}
