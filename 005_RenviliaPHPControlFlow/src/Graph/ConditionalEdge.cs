/*
 * Models a two-way branch leaving a block. The edge keeps a condition expression plus a true and a
 * false target, and attaches itself to its source block when it is built.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Edge (outgoing) leading always to one of two block (true/false), based on the condition.
    /// </summary>
    [DebuggerDisplay("ConditionalEdge")]
    public sealed class ConditionalEdge : Edge
    {
        private readonly Block _true, _false;
        private readonly Expression _condition;

        public Block TrueTarget => _true;

        public Block FalseTarget => _false;

        internal ConditionalEdge(Block source, Block @true, Block @false, Expression cond)
            : base(source)
        {
            this._true = @true;
            this._false = @false;
            this._condition = cond;

            // Runs only after both targets and the condition are stored, so the edge is already
            // complete when it is attached to its source.
            Connect(source);
        }

        /// <summary>
        /// The true target always comes first and the false target second. A new array is built on
        /// each read.
        /// </summary>
        public override IEnumerable<Block> Targets => new Block[] { _true, _false };

        public override bool IsConditional => true;

        public override Expression Condition => _condition;

        /// <summary>
        /// Returns the condition, so a block with no statements reports its branch condition as its
        /// first element through Block.GetFirstElement.
        /// </summary>
        internal override LangElement GetFirstElement() => _condition;

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public override void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGConditionalEdge(this);
        }
    }
}
