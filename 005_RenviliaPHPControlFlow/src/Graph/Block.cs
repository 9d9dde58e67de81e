using System.Diagnostics;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Represents a basic block which can have one or more outgoing edges.
    /// Stores an enlisting of statements.
    /// </summary>
    [DebuggerDisplay("Block")]
    public class Block : AstNode
    {
        int tag;
        readonly System.Collections.Generic.List<Statement> _statements;

        public int Tag { get => tag; set => tag = value; }

        public System.Collections.Generic.List<Statement> Statements => _statements;

        /// <summary>
        /// Edge linked with this block or <c>null</c> if there is no outgoing edge,
        /// </summary>
        public Edge NextEdge { get; internal set; }

        internal Block()
        {
            this._statements = new System.Collections.Generic.List<Statement>();
        }

        /// <summary>
        /// Returns the first statement that is neither a doc comment nor empty. A block with no
        /// statements defers to its outgoing edge, for example a conditional edge's condition. The
        /// result is null when there is neither.
        /// </summary>
        public virtual LangElement GetFirstElement()
        {
            // If every statement is a doc comment or empty, the result is null and the edge is not
            // consulted.
            if (_statements?.Count > 0)
            {
                // find first element (statement) not type of PhpDoc and Empty
                return _statements.FirstOrDefault(stmt => stmt != null && !(stmt is PHPDocStmt) && !(stmt is EmptyStmt));
            }

            if (NextEdge != null)
            {
                return NextEdge.GetFirstElement();
            }

            return null;
        }

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public virtual void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGBlock(this);
        }
    }

    /// <summary>
    /// Block representing start of a function.
    /// </summary>
    [DebuggerDisplay("Start")]
    public sealed class StartBlock : Block { }

    /// <summary>
    /// Block representing an exit from a function - a return statement or implicit exit.
    /// </summary>
    [DebuggerDisplay("Exit")]
    public sealed class ExitBlock : Block { }
}
