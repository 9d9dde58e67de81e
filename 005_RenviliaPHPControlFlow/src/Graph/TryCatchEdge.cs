using System.Collections.Generic;
using System.Diagnostics;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Edge entering a <c>try</c> statement: it leads to the body, and, as an exception may be thrown
    /// anywhere in the body, to each of the catch blocks. The finally block is reached through the
    /// <see cref="LeaveTryEdge"/>s of the body and the catch blocks.
    /// </summary>
    [DebuggerDisplay("TryCatchEdge")]
    public sealed class TryCatchEdge : Edge
    {
        private readonly Block _body, _end;
        private readonly CatchBlock[] _catches;
        private readonly Block _finally;

        /// <summary>
        /// The first block of the <c>try</c> body.
        /// </summary>
        public Block BodyBlock => _body;

        /// <summary>
        /// The <c>catch</c> blocks in source order.
        /// </summary>
        public CatchBlock[] CatchBlocks => _catches;

        /// <summary>
        /// The first block of the <c>finally</c> body, or <c>null</c>.
        /// </summary>
        public Block FinallyBlock => _finally;

        /// <summary>
        /// The block following the whole statement.
        /// </summary>
        public Block NextBlock => _end;

        internal TryCatchEdge(Block source, Block body, CatchBlock[] catches, Block @finally, Block end)
            : base(source)
        {
            _body = body;
            _catches = catches;
            _finally = @finally;
            _end = end;

            Connect(source);
        }

        /// <summary>
        /// The body first, then the catch blocks and the finally block.
        /// </summary>
        public override IEnumerable<Block> Targets
        {
            get
            {
                var list = new List<Block>(_catches.Length + 2) { _body };
                list.AddRange(_catches);
                if (_finally != null)
                {
                    list.Add(_finally);
                }

                return list;
            }
        }

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public override void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGTryCatchEdge(this);
        }
    }
}
