/*
 * Wraps a node as a completion item. For a function node with at least two underscores, the
 * display and insertion text drop everything up to and including the second underscore.
 */
using Renvilia.PHP.Nodes;
using Renvilia.VisualStudio.Editor.Htmlx;
using Microsoft.VisualStudio.Text;
using System;

namespace Renvilia.VisualStudio.Smarty.Completion
{
    sealed class SmartyCompletion : CompletionItem
    {
        public SmartyCompletion(INode node)
            : base(node)
        {
            if (node.Kind == NodeKind.Function)
            {
                if (node.Name.IndexOf('_') != node.Name.LastIndexOf('_'))
                {
                    // Cut the "smarty_" prefix.
                    int prefix = node.Name.IndexOf('_', node.Name.IndexOf('_') + 1) + 1;
                    // For example, "smarty_function_foo": the first underscore is at 6 and the
                    // second at 15, so prefix is 16 and the text becomes "foo".
                    DisplayText = InsertionText = node.Name.Substring(prefix, node.Name.Length - prefix);
                }
            }
        }
    }
}
