using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.CodeSense.Tables.Implementation;

namespace Renvilia.PHP.CodeSense.InlayHints
{
    static class InlayHelpers
    {
        /// <summary>Gets declared types in the unit. Reads property that is registered after the binding process.</summary>
        public static TypeDecl[] GetDeclaredTypes(this Syntax.SourceUnit unit) => unit.GetProperty<TypeDecl[]>() ?? Syntax.EmptyArray<TypeDecl>.Instance;

        /// <summary>Gets declared functions in the unit. Reads property that is registered after the binding process.</summary>
        public static FunctionDecl[] GetDeclaredFunctions(this Syntax.SourceUnit unit) => unit.GetProperty<FunctionDecl[]>() ?? Syntax.EmptyArray<FunctionDecl>.Instance;

        /// <summary>Gets lambda function expressions in the unit.</summary>
        public static LambdaFunctionExpr[] GetLambdaExpressions(this Syntax.SourceUnit unit) => unit.GetProperty<LambdaFunctionExpr[]>() ?? Syntax.EmptyArray<LambdaFunctionExpr>.Instance;

        /// <summary>
        /// For an item access such as $a[1][2], the start of the innermost array expression is
        /// returned, so the whole chain starts where the base variable starts.
        /// </summary>
        public static int ExpressionStart(IExpression expr)
        {
            if (expr is ItemUse item)
            {
                return ExpressionStart(item.Array);
            }
            return expr.Span.Start;
        }
    }
}
