/*
 * Completion entry for a primitive type name, treated as a keyword that fits any routine or type
 * context; the constructor rejects a null or empty name with ArgumentException.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    [System.Diagnostics.DebuggerDisplay("{Name,nq}")]
    sealed class PrimitiveTypeNode : IKeywordNode
    {
        public PrimitiveTypeNode(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new System.ArgumentException();
            this.Name = name;
        }

        #region INode, IKeywordNode

        public NodeKind Kind => NodeKind.Keyword;

        public string Name { get; }

        public string Summary => null;

        public bool IsApplicableIn(IAstNode routine, TypeDecl typeCtx) => true;

        #endregion
    }
}
