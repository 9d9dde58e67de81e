using System.Collections.Generic;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Syntax.Query;

namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
    /// <summary>
    /// Collects labels from a source tree AST element.
    /// </summary>
    static class LabelsDiscoverer
    {
        /// <summary>
        /// Enumerates labels in the given scope.
        /// </summary>
        /// <param name="scope">Scope to enumerate.</param>
        public static IEnumerable<LabelStmt> GetLabelsAt(ILangElement scope)
        {
            // Returns LabelStmt nodes within the scope; how nested scopes are treated is up to
            // ElementsInScope.
            return QueryExtensions.ElementsInScope<LabelStmt>(scope);
        }
    }
}
