/*
 * Exposes a ClassRefGraph through a single read-only property.
 */
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    public interface IClassRefGraphProvider
    {
        ClassRefGraph Graph { get; }
    }
}
