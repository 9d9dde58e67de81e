/*
 * Describes a language keyword offered in completion, backed by a snippet. The keyword's name is
 * either given, or taken from the snippet's plain text with cursor markers removed, and the
 * keyword is reported as applicable in every routine and type context.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Text.Snippets;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    [System.Diagnostics.DebuggerDisplay("{Name,nq}")]
    sealed class KeywordNode : IKeywordNode
    {
        #region INode, IKeywordNode

        public string Name { get; }

        public string Summary => null;

        public NodeKind Kind => NodeKind.Keyword;

        public SnippetDefinition Snippet { get; }

        bool IKeywordNode.IsApplicableIn(IAstNode routine, TypeDecl typeCtx) => true;

        #endregion

        #region Construction

        public KeywordNode(SnippetDefinition snippet)
            : this(snippet.GetPlainText(includeCursors: false), snippet)
        {
        }

        public KeywordNode(string name, SnippetDefinition snippet)
        {
            this.Name = name;
            this.Snippet = snippet;
        }

        #endregion
    }
}
