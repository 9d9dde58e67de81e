using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// Describes how the type of a variable changes after a call. The variable is given by its
    /// local name, a call-site parameter name or a call-site expression.
    /// </summary>
    public struct PostFlowAssertion
    {
        public VariableName LocalVariable;
        public VariableName CallSiteParameterName;
        public string CallSiteExpression;
        public NewTypeCondition Condition;
        /// <summary>
        /// Inverts the assertion's condition.
        /// </summary>
        public bool IsNegation;

        public enum NewTypeCondition
        {
            /// <summary>
            /// Do apply the new type as is.
            /// </summary>
            Default,
            /// <summary>
            /// Same as <see cref="Default"/>: the type applies whatever the call results in.
            /// </summary>
            Always = Default,
            /// <summary>
            /// This type is applied if the original expression evaulated to true
            /// </summary>
            IfTrue,
            /// <summary>
            /// This type is applied if the original expression evaulated to false
            /// </summary>
            IfFalse
        }
        /// <summary>
        /// This type can be applied to a variable.
        /// </summary>
        public TypeRefMask NewType;
    }
}
