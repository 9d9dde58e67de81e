using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    /// <summary>
    /// Provides additional information about declared entities (not type reference) in the source code.
    /// </summary>
    public interface ISummaryTables
    {
        /// <summary>
        /// Gets summary text about a declared or used global variable.
        /// </summary>
        string GetGlobalVarSummary(VariableName name);

        /// <summary>
        /// Gets summary text about a used variable.
        /// </summary>
        string GetThisVarSummary();

        /// <summary>
        /// Gets summary text about a used constant or <c>null</c>.
        /// </summary>
        string GetConstantSummary(QualifiedName name);

        /// <summary>
        /// Gets summary text about a PHP special keyword or <c>null</c>.
        /// </summary>
        string GetPseudoConstantSummary(PseudoConstUse.Types type);
    }
}
