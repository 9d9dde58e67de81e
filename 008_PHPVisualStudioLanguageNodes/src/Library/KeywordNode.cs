/*
 * Keyword nodes whose summary and help URL are looked up in the PHP manual resources by keyword
 * name, plus a concrete keyword node that a predicate can restrict to certain contexts.
 */
using System;
using System.Text;

using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Manual;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    public abstract class KeywordNode : BaseNode, IKeywordNode
    {
        protected KeywordNode(BaseNode scope)
            : base(scope)
        {
        }

        #region Name, Kind, F1HelpUrl

        public abstract override string Name { get; }

        /// <summary>
        /// Resource keys are built from the name: for 'foreach' the summary key is
        /// 'php_keyword_foreach' and the help key adds '_url'; a missing resource gives false here
        /// and null for the URL.
        /// </summary>
        public override bool TryGetSummary(out string summary) => (summary = Resources.PhpManual.ResourceManager.GetString("php_keyword_" + this.Name, Resources.PhpManual.Culture)) != null;

        public override NodeKind Kind => NodeKind.Keyword;

        public override string F1HelpUrl => Resources.PhpManual.ResourceManager.GetString("php_keyword_" + this.Name + "_url", Resources.PhpManual.Culture);

        #endregion

        /// <summary>
        /// Applicable everywhere unless a derived node overrides it.
        /// </summary>
        public virtual bool IsApplicableIn(IAstNode routine, TypeDecl typeCtx) => true;
    }

    public class CommonKeywordNode : KeywordNode, INodeWithSnippet
    {
        public System.Func<Renvilia.PHP.Syntax.Ast.IAstNode, Renvilia.PHP.Syntax.Ast.TypeDecl, bool> IsApplicablePredicate { get; set; }

        #region INodeWithSnippet

        public Renvilia.Text.Snippets.SnippetDefinition Snippet { get; set; }

        #endregion

        /// <summary>
        /// The name is required and the node has no scope.
        /// </summary>
        public CommonKeywordNode(string name, Func<IAstNode, TypeDecl, bool> predicate = null)
            : base(null)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.IsApplicablePredicate = predicate;
        }

        public sealed override string Name { get; }

        /// <summary>
        /// A null predicate means the keyword applies in every context.
        /// </summary>
        public override bool IsApplicableIn(IAstNode routine, TypeDecl typeCtx) => this.IsApplicablePredicate == null || this.IsApplicablePredicate(routine, typeCtx);
    }
}
