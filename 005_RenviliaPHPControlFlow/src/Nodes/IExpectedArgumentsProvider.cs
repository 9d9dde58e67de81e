/*
 * Supplies expressions expected at an argument place of a called function, optionally using the
 * first argument and the call-site binding, and adds base paths of a given type for a file to a
 * set.
 */
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax.Ast;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    public interface IExpectedArgumentsProvider
    {
        /// <returns>Set of expected arguments or empty enumerable</returns>
        IReadOnlyList<IExpression> GetExpectedArguments(IRoutine currentRoutine, ITableFunction function, ExpectedArgumentPlace arg, IExpression firstArgument = null, ICallSiteContext binding = null);

        void CollectBasePaths(IFileInfo currentFile, ISet<string> result, string basePathType);
    }
}
