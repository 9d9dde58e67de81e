using System.Collections.Generic;
using System.Diagnostics;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Edge evaluating the enumerated expression of a <c>foreach</c> and entering the loop's
    /// move-next block.
    /// </summary>
    [DebuggerDisplay("ForeachEnumereeEdge")]
    public sealed class ForeachEnumereeEdge : SimpleEdge
    {
        /// <summary>
        /// The enumerated expression.
        /// </summary>
        public Expression Enumeree { get; }

        internal ForeachEnumereeEdge(Block source, Block target, Expression enumeree)
            : base(source, target)
        {
            Enumeree = enumeree;
        }

        internal override LangElement GetFirstElement() => Enumeree;

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public override void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGForeachEnumereeEdge(this);
        }
    }

    /// <summary>
    /// Edge of a <c>foreach</c> loop's move-next block: it assigns the key and value variables and
    /// enters the body, or leaves the loop when there are no more items.
    /// </summary>
    [DebuggerDisplay("ForeachMoveNextEdge")]
    public sealed class ForeachMoveNextEdge : Edge
    {
        private readonly Block _body, _end;

        /// <summary>
        /// The first block of the loop body.
        /// </summary>
        public Block BodyBlock => _body;

        /// <summary>
        /// The block following the loop.
        /// </summary>
        public Block EndBlock => _end;

        /// <summary>
        /// The edge that evaluated the enumerated expression.
        /// </summary>
        public ForeachEnumereeEdge EnumereeEdge { get; }

        /// <summary>
        /// The key target, or <c>null</c>.
        /// </summary>
        public ForeachVar KeyVariable { get; }

        /// <summary>
        /// The value target.
        /// </summary>
        public ForeachVar ValueVariable { get; }

        internal ForeachMoveNextEdge(Block source, Block body, Block end, ForeachEnumereeEdge enumereeEdge, ForeachVar keyVar, ForeachVar valueVar)
            : base(source)
        {
            _body = body;
            _end = end;
            EnumereeEdge = enumereeEdge;
            KeyVariable = keyVar;
            ValueVariable = valueVar;

            Connect(source);
        }

        /// <summary>
        /// The body, then the end.
        /// </summary>
        public override IEnumerable<Block> Targets => new Block[] { _body, _end };

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public override void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGForeachMoveNextEdge(this);
        }
    }
}
