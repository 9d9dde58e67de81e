/*
 * Wraps one keyword string as a completion node whose name and summary both return that string and
 * whose kind is always Keyword.
 */
using Renvilia.PHP.Nodes;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty.Completion
{
    /// <summary>
    /// Smarty keyword nodes for code completion
    /// </summary>
    internal sealed class SmartyKeywordNode : IKeywordNode
    {
        string _name;

        public SmartyKeywordNode(string name)
        {
            _name = name;
        }

        #region INode Members

        public string Name { get { return _name; } }

        /// <summary>
        /// The summary repeats the name, so a keyword carries no separate description text.
        /// </summary>
        public string Summary { get { return _name; } }

        public NodeKind Kind { get { return NodeKind.Keyword; } }

        #endregion
    }
}
