using System;

using Nodes = Renvilia.PHP.Nodes;

namespace Renvilia.VisualStudio.Editor.Htmlx
{
    /// <summary>
    /// Additional <see cref="Nodes.IKeywordNode"/> implementation with description and help URL.
    /// </summary>
    public class KeywordNode : Nodes.IKeywordNode, Nodes.INodeWithHelp
    {
        public KeywordNode(string name, string helpUrl, string description = null)
        {
            // Name is required. The help URL and description may be null; a null URL leads to the
            // help-not-available message.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            F1HelpUrl = helpUrl;
            Summary = description;
        }

        #region IDescriptionNode

        /// <summary>
        /// Short help-tip about a token, maybe with full signature, no detailed description.
        /// </summary>
        public virtual string Summary { get; }

        #endregion

        #region IKeywordNode

        public string Name { get; }

        public Nodes.NodeKind Kind => Nodes.NodeKind.Keyword;

        /// <summary>
        /// Keywords apply in every routine and type context.
        /// </summary>
        public virtual bool IsApplicableIn(Renvilia.PHP.Syntax.Ast.IAstNode routine, Renvilia.PHP.Syntax.Ast.TypeDecl typeCtx) => true;

        #endregion

        #region INodeWithHelp

        public string F1HelpUrl { get; }

        #endregion
    }
}
