using Renvilia.PHP.Syntax;
using System.Collections.Generic;
namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// A variable that has a type with a provider.
    /// </summary>
    public interface IWellKnownArrayVariableProvider
    {
        VariableName VariableName { get; }

        /// <summary>
        /// Both Try methods look up one array key and return false when the key is not known.
        /// </summary>
        bool TryGetEntryType(string index, out string typename);

        bool TryGetEntryDescription(string index, out string description);

        IEnumerable<string> KnownEntries { get; }
    }
}
