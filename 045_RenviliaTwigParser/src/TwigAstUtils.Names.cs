using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.Twig.Parser
{
    public static partial class TwigAstUtils
    {
        /// <summary>
        /// Whether the expression reads a template variable the way the parser compiles a name that is not
        /// a loop variable: <c>($context["name"] ?? null)</c>. <paramref name="name"/> is empty otherwise.
        /// </summary>
        public static bool IsName(this Expression obj, out string name)
        {
            name = string.Empty;
            if (obj is EncapsedExpression encapsed
                && encapsed.Expression is BinaryEx binary && binary.Operation == Operations.Coalesce
                && binary.LeftExpr is ItemUse item
                && item.Array is DirectVarUse array && array.VarName.Value == "context"
                && item.Index is StringLiteral index)
            {
                name = index.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the expression is a conditional whose both results are literals, e.g.
        /// <c>(a ? 'x' : 'y')</c>: its value needs no escaping.
        /// </summary>
        private static bool IsSimpleTernaryLiteral(Expression obj)
        {
            return Unwrap(obj) is ConditionalEx conditional
                && Unwrap(conditional.TrueExpr) is Literal
                && Unwrap(conditional.FalseExpr) is Literal;
        }

        private static Expression Unwrap(Expression expression)
        {
            while (expression is EncapsedExpression encapsed)
            {
                expression = encapsed.Expression;
            }
            return expression;
        }
    }
}
