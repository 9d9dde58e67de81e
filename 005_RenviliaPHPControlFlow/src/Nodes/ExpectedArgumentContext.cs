/*
 * Bundles the declaring type, current routine and table function relevant to an expected argument.
 */
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    public struct ExpectedArgumentContext
    {
        public TypeDecl TypeDecl;

        public IRoutine CurrentRoutine;

        public ITableFunction Function;
    }
}
