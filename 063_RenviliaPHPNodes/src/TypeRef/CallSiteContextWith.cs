/*
 * Wraps an existing call site context and overrides its calling-type source, its template binding
 * source, or both. Each query goes to the override when one was given and to the underlying
 * context otherwise. The With extension creates an instance only when an override differs from the
 * wrapped context.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Read-only calling context.
    /// Optionally with some new storage specifications (if provided).
    /// </summary>
    sealed class CallSiteContextWith : ICallSiteContext2
    {
        readonly ICallSiteContext _underlying;

        readonly ICallSiteContext _new_calling;

        readonly ICallSiteContext _new_binding;

        /// <summary>
        /// Emptiness follows whichever context supplies bindings; a context not implementing
        /// ICallSiteContext2 counts as not empty.
        /// </summary>
        bool ICallSiteContext2.IsEmptyBinding
             => (_new_binding ?? _underlying) is ICallSiteContext2 ctx2 && ctx2.IsEmptyBinding;

        QualifiedName? ICallSiteContext2.GetCallingTypeName()
        {
            return _new_calling == null
                ? (_underlying as ICallSiteContext2)?.GetCallingTypeName()
                : (_new_calling as ICallSiteContext2)?.GetCallingTypeName();
        }

        public CallSiteContextWith(ICallSiteContext underlying, ICallSiteContext new_calling = null, ICallSiteContext new_binding = null)
        {
            // underlying is required because it answers every query that has no override.
            _underlying = underlying ?? throw new System.ArgumentNullException(nameof(underlying));
            _new_calling = new_calling;
            _new_binding = new_binding;
        }

        public bool TryBindTemplateType(Syntax.Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            if (_new_binding == null)
            {
                return _underlying.TryBindTemplateType(tname, ctx, out tmask);
            }
            else
            {
                return _new_binding.TryBindTemplateType(tname, ctx, out tmask);
            }
        }

        TypeRefMask ICallSiteContext.GetCallingTypeRef(ITypeRefContext ctx, TypeRefMask[] typeArgs)
        {
            if (_new_calling == null)
            {
                return _underlying.GetCallingTypeRef(ctx, typeArgs);
            }
            else
            {
                return _new_calling.GetCallingTypeRef(ctx, typeArgs);
            }
        }

        /// <summary>
        /// Hashing delegates to the wrapped context, so a fork hashes the same as the context it
        /// wraps.
        /// </summary>
        public override int GetHashCode() => _underlying.GetHashCode();
    }
}
