using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes.TypeRef;
using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// Represents a PHP class or a trait in graph that has support for "mixins".
    /// </summary>
    public interface IClassWithMixins
    {
        /// <summary>
        /// Appends the mixins found to the result list supplied by the caller instead of returning
        /// a new list.
        /// </summary>
        void CollectMixins(List<MixinClassRefNode> result, ClassRefGraph graph, ICallSiteContext binding, ClassRefNode caller);
    }
}
