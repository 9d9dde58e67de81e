/*
 * Extension helpers that gather mixin class references from an IClassWithMixins into a list owned
 * by the caller. One overload supplies an empty call-site context and no caller, and the other
 * stamps extra flags onto the entries it adds.
 */
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;

namespace Renvilia.PHP.ControlFlow.Nodes
{
    /// <summary>
    /// Provides extension methods for <see cref="IClassWithMixins"/>.
    /// </summary>
    public static class ClassWithMixinsExtensions
    {
        /// <summary>
        /// Collects the mixins without a call-site binding and without a calling class.
        /// </summary>
        public static void CollectMixins(this IClassWithMixins withmixins, List<MixinClassRefNode> result, ClassRefGraph graph)
            => withmixins.CollectMixins(result, graph, EmptyCallSiteContext.GetOrCreate(), null);

        public static void CollectMixins(this IClassWithMixins withmixins, List<MixinClassRefNode> result, ClassRefGraph graph, ICallSiteContext binding, ClassRefNode caller, MixinFlags additionalflags)
        {
            // Records where the new entries begin, so only the mixins appended by this call get
            // the extra flags. For example, with 2 items already in the list and 3 added, only
            // indices 2 to 4 are rewritten.
            var at = result.Count;

            withmixins.CollectMixins(result, graph, binding, caller);

            // When the flags are zero, the rewrite loop is skipped entirely.
            if (additionalflags != 0)
            {
                for (; at < result.Count; at++)
                {
                    // Each entry is replaced in the list by whatever With returns.
                    result[at] = result[at].With(additionalflags);
                }
            }
        }
    }
}
