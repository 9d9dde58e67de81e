using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// Implemented by source units that declare named type aliases.
    /// </summary>
    public interface ISourceUnitWithTypeDefs
    {
        /// <summary>
        /// Gets named type definitions.
        /// </summary>
        TypeAliasTag[] TypeDefs { get; }
    }
}
