/*
 * Exposes a bare keyword name as a completion node of kind Keyword that is offered in every
 * routine and type context.
 */
using Renvilia.PHP.Nodes;

namespace Renvilia.VisualStudio.Smarty.Completion
{
    internal sealed class SmartyKeywordNode : IKeywordNode
    {
        string _name;

        public SmartyKeywordNode(string name)
        {
            _name = name;
        }

        #region IKeywordNode Members

        public string Name { get { return _name; } }

        /// <summary>
        /// No separate description exists, so the keyword name itself is shown as the summary.
        /// </summary>
        public string Summary { get { return _name; } }

        /// <summary>
        /// Template keywords apply anywhere in a template.
        /// </summary>
        public bool IsApplicableIn(Renvilia.PHP.Syntax.Ast.IAstNode routine, Renvilia.PHP.Syntax.Ast.TypeDecl typeCtx) => true;

        #endregion

        #region INode Members

        public NodeKind Kind { get { return NodeKind.Keyword; } }

        #endregion
    }
}
