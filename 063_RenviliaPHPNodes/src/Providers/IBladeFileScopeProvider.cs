using System.Collections.Generic;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.Providers
{
    /// <summary>
    /// Gives the variables that a Blade view gets from its component.
    /// </summary>
    public interface IBladeFileScopeProvider
    {
        /// <summary>
        /// The variables of the view <paramref name="unit"/>: <c>$this</c> with the component's class,
        /// and the component's attributes (without a class); <c>null</c> when the view has no component.
        /// </summary>
        IEnumerable<KeyValuePair<VariableName, QualifiedName?>> GetCorrespondingComponentData(SourceUnit unit);
    }
}
