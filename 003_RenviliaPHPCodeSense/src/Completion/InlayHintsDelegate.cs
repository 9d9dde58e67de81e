using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.CodeSense.Completion
{
    /// <summary>
    /// Determines whether the completion item should be involved in the suggestion list.
    /// </summary>
    /// <param name="self">AST node of completion</param>
    /// <param name="file">Current file</param>
    /// <returns>Return true if the completion name should be suggested</returns>
    public delegate bool CompletionListedDelegate(Syntax.Ast.IExpression self, IFileInfo file);
}
