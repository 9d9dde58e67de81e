using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Nodes.TypeRef
{
    /// <summary>
    /// Abstract representation of <c>TTemplate</c> generic types.
    /// </summary>
    /// <remarks>
    /// Maps types in context of given <see cref="BoundClass"/>.
    /// </remarks>
    public interface ITemplateContext
    {
        /// <summary>
        /// Gets result of context resolution.
        /// E.g. a type mark bound to generic type name.
        /// </summary>
        /// <param name="tname">Explicit name to resolve.</param>
        /// <param name="ctx">Context required to lookup class declaration to know actual template types.</param>
        /// <param name="tmask">Actual binding as a result of lookup.</param>
        /// <returns><B>True</B> iff template name has been resolved.</returns>
        /// <remarks>
        /// For instance, use of <c>TKey</c>, <c>TValue</c> for <c>X</c> in
        /// <code>
        /// class X&lt;TKey, TValue&gt; 
        /// {
        ///     /**@var TKey... or TValue... /
        ///     var field;
        /// }
        /// </code>
        /// </remarks>
        bool TryBindTemplateType(Syntax.Name tname, ITypeRefContext ctx, out TypeRefMask tmask);

        /// <summary>
        /// Gets currently referenced class type.
        /// </summary>
        ITableType BoundClass { get; }
    }

    /// <summary>
    /// Group of containers implementing <see cref="ITemplateContext"/>.
    /// </summary>
    internal sealed class TemplateContextGroup : ITemplateContext
    {
        /// <summary>
        /// Ordered pair: the first context wins for both the bound class and template lookups, and
        /// the second is only a fallback.
        /// </summary>
        readonly ITemplateContext _first;
        readonly ITemplateContext _second;

        public TemplateContextGroup(ITemplateContext first, ITemplateContext second)
        {
            _first = first ?? throw new System.ArgumentNullException(nameof(first));
            _second = second ?? throw new System.ArgumentNullException(nameof(second));
        }

        /// <summary>
        /// The second context's class is used only when the first reports none, for example when
        /// the first is the empty context.
        /// </summary>
        public ITableType BoundClass => _first.BoundClass ?? _second.BoundClass;

        public bool TryBindTemplateType(Name tname, ITypeRefContext ctx, out TypeRefMask tmask)
        {
            // Short-circuit: the second lookup runs only if the first fails, and its out value
            // then replaces the first's. When both fail, tmask holds whatever the second lookup
            // assigned.
            return _first.TryBindTemplateType(tname, ctx, out tmask) || _second.TryBindTemplateType(tname, ctx, out tmask);
        }
    }

    /// <summary>
    /// Helper methods for composing <see cref="ITemplateContext"/> instances.
    /// </summary>
    public static class TemplateContextExtensions
    {
        /// <summary>
        /// Creates composite context on top of given two.
        /// </summary>
        public static ITemplateContext With(this ITemplateContext first, ITemplateContext second)
        {
            // Null inputs are absorbed here, so a group is created only when both contexts exist
            // and its constructor checks never throw from this path. Two nulls return null.
            if (first == null)
            {
                return second;
            }
            if (second == null)
            {
                return first;
            }

            return new TemplateContextGroup(first, second);
        }
    }
}
