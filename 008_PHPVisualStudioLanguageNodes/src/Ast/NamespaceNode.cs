/*
 * Wraps a PHP namespace as a node under a GlobalCodeNode scope. It is built either from a parsed
 * namespace declaration or from a bare name, and it exposes that name, the namespace kind, a
 * PHPDoc summary and a qualified name.
 */
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.ControlFlow;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
    public sealed class NamespaceNode : BaseNode, INodeWithQualifiedName
    {
        readonly Renvilia.PHP.Syntax.Ast.NamespaceDecl _namespaceDecl;
        readonly string _name;

        public NamespaceNode(Renvilia.PHP.Syntax.Ast.NamespaceDecl decl, GlobalCodeNode scope) : base(scope)
        {
            _namespaceDecl = decl;

            _name = decl.QualifiedName.QualifiedName.NamespacePhpName;
        }

        public NamespaceNode(string name, GlobalCodeNode scope) : base(scope)
        {
            _namespaceDecl = null;
            _name = name;
        }

        public override string Name => _name;

        public override NodeKind Kind => NodeKind.Namespace;

        public override bool TryGetSummary(out string summary)
        {
            var node = _namespaceDecl;
            // A node built from a bare name has no declaration, so its summary is null and the
            // method returns false; an empty summary from the PHPDoc also returns false.
            var summarystr = node != null ? node.PHPDoc.GetSummary() : null;
            summary = summarystr;
            return !string.IsNullOrEmpty(summarystr);
        }

        public QualifiedName QualifiedName => _name.MakeQualifiedName(true);
    }
}
