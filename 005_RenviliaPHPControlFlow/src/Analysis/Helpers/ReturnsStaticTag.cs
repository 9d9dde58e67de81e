using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    /// <summary>
    /// A tag that is associated with a <see cref="ILangElement"/> to indicate that it should analyse as returns_static method.
    /// </summary>
    public sealed class ReturnsStaticTag
    {
        /// <summary>
        /// One shared instance serves as the marker; only its presence in the property bag is
        /// checked, never its state.
        /// </summary>
        private static readonly ReturnsStaticTag _instance = new ReturnsStaticTag();

        /// <summary>
        /// Checks whether given element is tagged with <see cref="ReturnsStaticTag"/> element.
        /// </summary>
        /// <param name="element">"The element to be checked."</param>
        /// <returns>True if element is tagged with <see cref="ReturnsStaticTag"/>, otherwise false.</returns>
        public static bool Has(ILangElement element)
            => element != null && element.Properties.TryGetProperty<ReturnsStaticTag>(out _);

        /// <summary>
        /// Sets the <see cref="ReturnsStaticTag"/> flag on <see cref="ILangElement"/> to mark that signatures should be anaylzed as returns_static.
        /// </summary>
        /// <param name="element">"The element to be tagged."</param>
        public static void Set(ILangElement element)
        {
            if (element != null)
            {
                // A null element is ignored, matching Has, which returns false for null.
                element.Properties.SetProperty(_instance);
            }
        }
    }
}
