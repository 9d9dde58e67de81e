using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;

namespace Renvilia.PHP.ControlFlow.TypeRef
{
    /// <summary>
    /// A string or something backed by a string
    /// </summary>
    public interface IStringLikeTypeRef
    {
        /// <summary>
        /// The kind of string-backed type. TypeArgument carries any parameter it has.
        /// </summary>
        string SpecialName { get; }
        NodeKind NodeKind { get; }

        TypeRefMask TypeArgument { get; }
    }
}
