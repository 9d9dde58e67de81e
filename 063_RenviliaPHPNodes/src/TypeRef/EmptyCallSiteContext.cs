using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Simplified <see cref="CallSiteContext"/>, empty context for analysis where not needed.
    /// </summary>
    public sealed class EmptyCallSiteContext : ICallSiteContext, ICallSiteContext2
    {
        /// <summary>
        /// Get or create empty instance.
        /// </summary>
        public static ICallSiteContext GetOrCreate()
        {
            // Every caller gets the same shared instance, which holds no state.
            return s_instance;
        }

        /// <summary>
        /// The private constructor keeps s_instance as the only instance.
        /// </summary>
        private EmptyCallSiteContext() { }

        /// <summary>
        /// This never binds a template type and always reports a default mask.
        /// </summary>
        bool ICallSiteContext.TryBindTemplateType(Syntax.Name tname, ITypeRefContext ctx, out TypeRefMask tmask) { tmask = default; return false; }

        /// <summary>
        /// A zero mask means no calling type is known.
        /// </summary>
        public TypeRefMask GetCallingTypeRef(ITypeRefContext ctx, TypeRefMask[] typeArgs) => 0;

        bool ICallSiteContext2.IsEmptyBinding => true;

        QualifiedName? ICallSiteContext2.GetCallingTypeName() => null;

        static readonly ICallSiteContext s_instance = new EmptyCallSiteContext();
    }
}
