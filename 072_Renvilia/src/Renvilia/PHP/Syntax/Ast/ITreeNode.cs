using Renvilia.PHP.Text;

namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// A node of the syntax tree that has a position and accepts a visitor; syntax elements and the
    /// helper nodes that tools put in place of parts of an element.
    /// </summary>
    public interface ITreeNode
    {
        /// <summary>Node's span in the source code.</summary>
        Span Span { get; }

        /// <summary>Calls the visitor's method for this node's kind.</summary>
        void VisitMe(TreeVisitor visitor);
    }
}
