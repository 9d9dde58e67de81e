using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System.Diagnostics;

namespace Renvilia.PHP.ControlFlow.Graph
{
    /// <summary>
    /// Block representing a catch item, a target block of exception handling mechanism.
    /// </summary>
    [DebuggerDisplay("CatchBlock({ClassName.QualifiedName})")]
    public class CatchBlock : Block
    {
        /// <summary>
        /// Catched types.
        /// </summary>
        public Renvilia.PHP.Syntax.Ast.TypeRef TypeRef { get; }

        /// <summary>
        /// Caught exception variable name.
        /// </summary>
        public VariableName VariableName { get; }

        public CatchBlock(CatchItem item)
        {
            // The type reference is taken from the catch item as it is, with no resolution here.
            TypeRef = item.TargetType;
            // A catch item without a variable leaves VariableName at its default value.
            VariableName = (item.Variable != null) ? item.Variable.VarName : default(VariableName);
        }

        /// <summary>
        /// Accepts the visitor.
        /// </summary>
        public override void Visit(GraphVisitor visitor)
        {
            visitor.VisitCFGCatchBlock(this);
        }
    }
}
