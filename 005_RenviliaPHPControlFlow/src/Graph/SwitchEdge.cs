using System.Collections.Generic;
using System.Diagnostics;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Edge of a <c>switch</c> statement: evaluates the switch value and goes to one of the case
    /// blocks, or past the statement when no case matches and there is no <c>default</c>.
    /// </summary>
    [DebuggerDisplay("SwitchEdge")]
    public sealed class SwitchEdge : Edge
    {
        private readonly CaseBlock[] _caseBlocks;
        private readonly Block _end;
        private readonly Expression _switchValue;

        /// <summary>
        /// The switched value.
        /// </summary>
        public Expression SwitchValue => _switchValue;

        /// <summary>
        /// The case blocks in source order, including the <c>default</c> one.
        /// </summary>
        public CaseBlock[] CaseBlocks => _caseBlocks;

        /// <summary>
        /// The block following the statement.
        /// </summary>
        public Block EndBlock => _end;

        /// <summary>
        /// Whether one of the cases is <c>default</c>, which <see cref="CaseBlock.CaseValue"/>
        /// <c>null</c> stands for.
        /// </summary>
        public bool HasDefault
        {
            get
            {
                foreach (var c in _caseBlocks)
                {
                    if (c.CaseValue == null)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        internal SwitchEdge(Block source, Expression switchValue, CaseBlock[] caseBlocks, Block end)
            : base(source)
        {
            _switchValue = switchValue;
            _caseBlocks = caseBlocks;
            _end = end;

            Connect(source);
        }

        /// <summary>
        /// The case blocks, then the end block when there is no <c>default</c>.
        /// </summary>
        public override IEnumerable<Block> Targets
        {
            get
            {
                var list = new List<Block>(_caseBlocks.Length + 1);
                list.AddRange(_caseBlocks);
                if (!HasDefault)
                {
                    list.Add(_end);
                }

                return list;
            }
        }

        internal override LangElement GetFirstElement() => _switchValue;

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public override void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGSwitchEdge(this);
        }
    }
}
