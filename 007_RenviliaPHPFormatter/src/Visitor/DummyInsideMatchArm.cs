using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using System;

namespace Renvilia.PHP.Formatter.Visitor
{
    /// <summary>
    /// Helper node to divide a match arm element so rules can be applied to it.
    /// </summary>
    public class DummyInsideMatchArm : AstNode, ITreeNode
    {
        private readonly Span _span;

        public DummyInsideMatchArm(MatchArm arm)
        {
            // The span is copied from the arm when the node is built, so later changes to the arm
            // are not reflected.
            _span = arm.Span;
        }

        public Span Span => _span;

        public void VisitMe(TreeVisitor visitor)
        {
            // Visiting this marker node is not supported, because it exists only to mark a span.
            throw new NotSupportedException();
        }
    }
}
