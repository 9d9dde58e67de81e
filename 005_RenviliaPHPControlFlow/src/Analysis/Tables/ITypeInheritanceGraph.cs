using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis.Tables
{
    /// <summary>
    /// Represents inheritance between objects and traits.
    /// </summary>
    public interface ITypeInheritanceGraph
    {
        /// <summary>
        /// Gets list of sub classes of trait
        /// </summary>
        ITableType[] GetSubTypes(QualifiedName tname);

        /// <summary>
        /// Gets list of trait users of trait
        /// </summary>
        ITableType[] GetTraitUsers(QualifiedName tname);
    }
}
