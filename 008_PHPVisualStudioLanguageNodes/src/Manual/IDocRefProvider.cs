namespace PHP.VisualStudio.Language.Nodes.Manual
{
    /// <summary>
    /// Provides a type or routine documentation link (usually a documentation web site link).
    /// </summary>
    public interface IDocRefProvider
    {
        /// <summary>
        /// Gets URL for the specified item.
        /// </summary>
        /// <param name="category">Item category: function, constructor, class/property name or a pseudomodifier name.</param>
        /// <param name="name">Name of the built-in function or class.</param>
        string GetHelpUrl(string category, string name);
    }
}
