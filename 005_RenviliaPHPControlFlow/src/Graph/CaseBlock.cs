using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.Diagnostics;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Block representing a case item, a target block of a switch statement.
    /// </summary>
    [DebuggerDisplay("CaseBlock")]
    public class CaseBlock : Block
    {
        /// <summary>
        /// <c>case</c> item value to be compared with.
        /// </summary>
        public Expression CaseValue { get; }

        public CaseBlock(SwitchItem item)
        {
            // Only a CaseItem carries a value. Any other SwitchItem kind, or null, leaves
            // CaseValue null.
            CaseValue = (item as CaseItem)?.CaseVal;
        }

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public override void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGCaseBlock(this);
        }
    }
}
