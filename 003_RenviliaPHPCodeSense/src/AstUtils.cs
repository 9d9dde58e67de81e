using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.CodeSense
{
    /// <summary>
    /// Additional methods that can be used when navigating the abstract syntax tree.
    /// </summary>
    public static class AstUtils
    {
        /// <summary>
        /// True only for a plain `$this`: a variable that is a member of another expression (as in
        /// `$a-&gt;this`) does not count.
        /// </summary>
        internal static bool IsThisVariable(this Expression expr) => expr is DirectVarUse use && use.IsMemberOf == null && use.VarName.IsThisVariableName;

        /// <summary>
        /// Position where the expression starts in the text, including the expression it is a member of (the `$a` of `$a-&gt;b`).
        /// </summary>
        internal static int ExpressionStart(this Expression expr)
        {
            int start = expr.Span.Start;
            for (var x = (expr as VarLikeConstructUse)?.IsMemberOf; x != null; x = (x as VarLikeConstructUse)?.IsMemberOf)
            {
                if (x.Span.IsValid && x.Span.Start < start)
                {
                    start = x.Span.Start;
                }
            }

            return start;
        }
    }
}
