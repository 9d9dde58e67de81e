using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.Formatter.Visitor
{
    /// <summary>
    /// Helper node to divide an arrow expression node element so rules can be applie to it.
    /// </summary>
    public class DummyInsideArrowFunction : AstNode, ITreeNode
    {
        /// <summary>
        /// The body span is stored as given, so this node covers exactly that range and no more.
        /// </summary>
        private readonly Span _span;
        public DummyInsideArrowFunction(Span body)
        {
            _span = body;
        }

        public Span Span => _span;

        public void VisitMe(TreeVisitor visitor)
        {
            // This node only marks a span for rules and is never meant to be walked by a visitor.
            throw new NotSupportedException();
        }
    }
}
