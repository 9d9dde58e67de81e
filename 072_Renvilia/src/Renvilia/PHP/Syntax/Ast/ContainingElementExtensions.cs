namespace Renvilia.PHP.Syntax.Ast
{
    /// <summary>
    /// Walks up the tree from an element.
    /// </summary>
    public static class ContainingElementExtensions
    {
        /// <summary>
        /// The element itself or the nearest element containing it that is a <typeparamref name="T"/>, or <c>null</c>.
        /// </summary>
        public static T LookupContainingElement<T>(this ILangElement element) where T : class
        {
            for (var e = element; e != null; e = e.ContainingElement)
            {
                if (e is T t)
                {
                    return t;
                }
            }

            return null;
        }
    }
}
