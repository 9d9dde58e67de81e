/*
 * Wraps a code-sense node info for completion, forwarding every ICodeSenseNodeInfo and INodeInfo
 * member to the wrapped instance while also keeping a list of the nodes offered as completions.
 * Add returns each node's list index, which can be stored in a completion item's data;
 * GetFullCompletionItem later reads that index back to fill in documentation and detail for the
 * chosen item.
 */
using System;
using System.Collections.Generic;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// Also carries the line breaks and the dollar-prefix flag given at construction, exposing them
    /// unchanged.
    /// </summary>
    sealed class PhpCompletionContext : ICodeSenseNodeInfo
    {
        readonly ICodeSenseNodeInfo _context;
        readonly ILineBreaks _lines;
        readonly bool _dollarprefixed;
        /// <summary>
        /// Nodes are only appended, never removed, so an index returned by Add stays valid for the
        /// life of this context; the capacity of 1024 only presizes the list.
        /// </summary>
        readonly List<INode> _nodes = new List<INode>(1024);

        public bool IsDollarPrefixed => _dollarprefixed;

        public ILineBreaks LineBreaks => _lines;

        /// <summary>
        /// The returned index is the position of the node just appended; adding the same node twice
        /// gives two separate indices.
        /// </summary>
        public int Add(INode node)
        {
            _nodes.Add(node);
            return _nodes.Count - 1;
        }

        #region Construction

        public PhpCompletionContext(ICodeSenseNodeInfo context, ILineBreaks lines, bool dollarprefixed)
        {
            // Null arguments are rejected immediately, so the forwarding members never dereference
            // a null wrapped context.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _lines = lines ?? throw new ArgumentNullException(nameof(lines));
            _dollarprefixed = dollarprefixed;
        }

        #endregion

        #region ICodeSenseNodeInfo

        CodeSenseContext ICodeSenseNodeInfo.Context => _context.Context;
        NodeUsage ICodeSenseNodeInfo.Usage => _context.Usage;
        Expression ICodeSenseNodeInfo.IsMemberOf => _context.IsMemberOf;
        Span ICodeSenseNodeInfo.NameSpan => _context.NameSpan;
        string[] ICodeSenseNodeInfo.Expected => _context.Expected;
        HashSet<string> ICodeSenseNodeInfo.Except => _context.Except;

        #endregion

        #region INodeInfo

        IFileInfo INodeInfo.File => _context.File;
        LangElement INodeInfo.Scope => _context.Scope;
        string INodeInfo.ElementName => _context.ElementName;
        public Span ElementSpan => _context.ElementSpan;
        NodeKind INodeInfo.NodeKind => _context.NodeKind;
        IList<QualifiedName> INodeInfo.TypeNames => _context.TypeNames;

        #endregion

        public CompletionItem GetFullCompletionItem(ref CompletionItem item)
        {
            // Null data, or data outside 0 to Count - 1, means the item was not registered here;
            // default is returned and item is left as it was.
            if (item.data != null && item.data >= 0 && item.data < _nodes.Count)
            {
                var node = _nodes[item.data.Value];
                // Because item is passed by ref, the caller's item is updated as well as the copy
                // that is returned.
                item.Documentation = node.Summary;
                item.Detail = NodeUtils.GetNodeDetail(node, _context.Context.Naming);
                return item;
            }
            else
            {
                return default;
            }
        }
    }
}
