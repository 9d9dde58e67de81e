using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Singleton instance of an <see cref="ITemplateContext"/> that is bound to no class.
    /// </summary>
    public sealed class EmptyTemplateContext : ITemplateContext
    {
        /// <summary>
        /// One shared instance is enough because the context holds no state; the private
        /// constructor keeps it the only one.
        /// </summary>
        static readonly ITemplateContext s_instance = new EmptyTemplateContext();

        EmptyTemplateContext() { }

        /// <summary>
        /// Returns shared instance of empty template context.
        /// </summary>
        public static ITemplateContext GetOrCreate() => s_instance;

        /// <summary>
        /// Always returns <c>null</c>.
        /// </summary>
        ITableType ITemplateContext.BoundClass => null;

        /// <summary>
        /// Always returns <c>false</c> and sets the mask to its default value.
        /// </summary>
        bool ITemplateContext.TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            // The out parameter must be assigned even when nothing binds, so callers always
            // receive the default mask alongside false.
            tmask = default(TypeRefMask);
            return false;
        }
    }
}
