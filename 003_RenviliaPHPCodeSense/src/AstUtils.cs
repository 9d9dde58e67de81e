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
    }
}
