/*
 * Describes a type assertion made at a call site about a local variable. It records the parameter
 * and expression the assertion comes from, the condition under which NewType applies, and whether
 * it is negated. Extension helpers classify the condition.
 */
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    public struct CallSiteAssertion
    {
        public VariableName LocalVariable;

        public VariableName CallSiteParameterName;

        public string CallSiteExpression;

        public NewTypeCondition Condition;

        public bool IsNegation;

        public TypeRefMask NewType;

        public enum NewTypeCondition
        {
            Default,

            IfTrue,

            IfFalse,

            AssertThis,
        }
    }

    public static class CallSiteAssertionExtensions
    {
        /// <summary>
        /// True only for IfTrue and IfFalse; Default and AssertThis both yield false.
        /// </summary>
        public static bool IsTrueFalseAssertion(this CallSiteAssertion a) => a.Condition == CallSiteAssertion.NewTypeCondition.IfTrue ||
                                                                            a.Condition == CallSiteAssertion.NewTypeCondition.IfFalse;

        public static bool IsThisAssertion(this CallSiteAssertion a) => a.Condition == CallSiteAssertion.NewTypeCondition.AssertThis;
    }
}
