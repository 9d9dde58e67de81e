/*
 * Describes one Twig keyword for completion: the name given at construction serves as both name
 * and summary. It always reports the Keyword kind, is offered in every context, and returns its
 * help URL for F1 help.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;

namespace Renvilia.VisualStudio.Twig.Completion
{
    sealed class TwigKeywordNode : IKeywordNode, INodeWithHelp
    {
        string _name;
        string _helpUrl;

        public TwigKeywordNode(string name, string helpUrl)
        {
            _name = name;
            _helpUrl = helpUrl;
        }

        #region INode Members

        public string Name
        {
            get { return _name; }
        }

        public string Summary
        {
            // No separate description is stored, so the summary is the name.
            get { return _name; }
        }

        public NodeKind Kind
        {
            get { return NodeKind.Keyword; }
        }

        /// <summary>
        /// Template keywords apply anywhere in a template.
        /// </summary>
        public bool IsApplicableIn(Renvilia.PHP.Syntax.Ast.IAstNode routine, Renvilia.PHP.Syntax.Ast.TypeDecl typeCtx) => true;

        #endregion

        #region INodeWithHelp Members

        public string F1HelpUrl
        {
            get { return _helpUrl; }
        }

        #endregion
    }
}
