/*
 * Exposes a label statement as a completion node whose name is the label text. Its span is
 * produced on demand through an INodeSpanFactory stored as a property of the source unit; without
 * a unit or a factory, NodeSpan is null.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Text;

namespace Renvilia.PHP.CodeSense.Tables.Implementation
{
    sealed class LabelNode : INode, INodeWithSpan
    {
        readonly LabelStmt _lbl;
        readonly SourceUnit _unit;

        public LabelNode(SourceUnit unit, LabelStmt lbl)
        {
            _lbl = lbl;
            _unit = unit;
        }

        #region INode, INodeWithSpan

        public string Name => _lbl.Label;

        public string Summary => null;

        public NodeKind Kind => NodeKind.Label;

        public INodeSpan NodeSpan
        {
            get
            {
                if (_unit != null)
                {
                    // The factory is looked up on every read, so a factory set on the unit after
                    // this node was built is still used.
                    var factory = _unit.GetProperty<INodeSpanFactory>();
                    if (factory != null)
                    {
                        return factory.CreateNodeSpan(_unit, _lbl.Span);
                    }
                }

                return null;
            }
        }

        #endregion
    }
}
