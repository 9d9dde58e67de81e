using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Provides a set of extension methods for <see cref="ICallSiteContext"/>.
    /// </summary>
    public static class CallSiteContextExtensions
    {
        /// <summary>
        /// Create new instance or fork with new information about the call site.
        /// </summary>
        public static ICallSiteContext With(this ICallSiteContext callsite, ICallSiteContext new_calling = null, ICallSiteContext new_binding = null)
        {
            // No wrapper is made when nothing new is given or the overrides are the callsite
            // itself.
            if ((new_calling == null || new_calling == callsite) && (new_binding == null || new_binding == callsite))
            {
                return callsite;
            }
            else
            {
                // A null callsite makes the CallSiteContextWith constructor throw
                // ArgumentNullException.
                return new CallSiteContextWith(callsite, new_calling: new_calling, new_binding: new_binding);
            }
        }

        /// <summary>
        /// Whether the binding carries nothing: <c>null</c> or an <see cref="ICallSiteContext2"/> reporting an empty binding.
        /// </summary>
        public static bool IsEmptyBinding(this ICallSiteContext binding)
            => binding == null || (binding as ICallSiteContext2)?.IsEmptyBinding == true;

        public static ICallSiteContext WithBindingFallback(this ICallSiteContext callsite, ICallSiteContext fallback_binding)
        {
            // Skips a null fallback, a self-reference, or a fallback reporting an empty binding.
            if (fallback_binding == null || fallback_binding == callsite || (fallback_binding as ICallSiteContext2)?.IsEmptyBinding == true)
            {
                return callsite;
            }
            else
            {
                return new CallSiteContextWithFallback(callsite, fallback_binding);
            }
        }
    }
}
