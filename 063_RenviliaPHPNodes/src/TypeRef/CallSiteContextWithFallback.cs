/*
 * Combines two call site contexts so that template bindings missing from the first are looked up
 * in the second. The calling type ref comes only from the first context. The calling type name
 * falls back to the second when the first yields null.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Read-only calling context.
    /// Falls back to another provider when not available.
    /// </summary>
    sealed class CallSiteContextWithFallback : ICallSiteContext2
    {
        readonly ICallSiteContext _underlying;

        readonly ICallSiteContext _fallback;

        /// <summary>
        /// Reports an empty binding only when both contexts report one.
        /// </summary>
        bool ICallSiteContext2.IsEmptyBinding
            => (_underlying as ICallSiteContext2)?.IsEmptyBinding == true
            && (_fallback as ICallSiteContext2)?.IsEmptyBinding == true;

        QualifiedName? ICallSiteContext2.GetCallingTypeName()
        {
            return (_underlying as ICallSiteContext2)?.GetCallingTypeName() ?? (_fallback as ICallSiteContext2)?.GetCallingTypeName();
        }

        public CallSiteContextWithFallback(ICallSiteContext underlying, ICallSiteContext fallback)
        {
            _underlying = underlying;
            _fallback = fallback;
        }

        public TypeRefMask GetCallingTypeRef(ITypeRefContext ctx, TypeRefMask[] typeArgs = null)
        {
            return _underlying.GetCallingTypeRef(ctx, typeArgs);
        }

        public bool TryBindTemplateType(Syntax.Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            // When the underlying lookup fails, its tmask output is overwritten by the fallback's
            // result.
            return _underlying.TryBindTemplateType(tname, ctx, out tmask) ||
                _fallback.TryBindTemplateType(tname, ctx, out tmask);
        }
    }
}
