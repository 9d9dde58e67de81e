/*
 * Forwards an Expression to AstHelpers.ToString, so the shared text rendering can be reached as an
 * extension method.
 */
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// LangElement extensions.
    /// </summary>
    public static class ExpressionExtension
    {
        public static string ToString(this Expression expr)
        {
            return AstHelpers.ToString(expr);
        }
    }
}
