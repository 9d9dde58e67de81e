/*
 * Records which type masks generic template names are bound to, in a dictionary created on the
 * first binding; the default value is the empty binding.
 */
using System.Collections.Concurrent;
using System.Threading;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Binding data of generic template types used within the resolved type-ref instance.
    /// </summary>
    public struct TypeRefBinding
    {
        ConcurrentDictionary<Name, TypeRefMask> _boundTemplateTypes;

        public static TypeRefBinding Empty => default;

        public bool IsEmpty => _boundTemplateTypes == null;

        /// <summary>
        /// Declares a template type is bound to a type.
        /// </summary>
        public void BindTemplateType(Name templateTypeName, ITypeRefContext tctx, TypeRefMask tmask)
        {
            if (_boundTemplateTypes == null)
            {
                // CompareExchange installs the dictionary only while the field is still null, so
                // callers racing on the same storage share one instance. Copies of the struct
                // taken before this point keep a null field.
                Interlocked.CompareExchange(ref _boundTemplateTypes,
                    new ConcurrentDictionary<Name, TypeRefMask>(concurrencyLevel: 1, capacity: 1), null);
            }

            _boundTemplateTypes.TryGetValue(templateTypeName, out var bound_mask);
            // Repeated bindings accumulate by bitwise OR: binding T to 1 and then to 4 stores 5.
            _boundTemplateTypes[templateTypeName] = bound_mask | tmask;
        }

        public bool TryGetTemplateType(Name templateTypeName, out TypeRefMask tmask)
        {
            if (_boundTemplateTypes != null)
            {
                return _boundTemplateTypes.TryGetValue(templateTypeName, out tmask);
            }
            tmask = 0;
            return false;
        }
    }
}
