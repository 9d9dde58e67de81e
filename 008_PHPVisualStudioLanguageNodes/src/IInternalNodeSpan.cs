namespace PHP.VisualStudio.Language.Nodes
{
    /// <summary>
    /// Defines a common internal interface for source code references
    /// allowing extended functionality.
    #region Namespaces

    using System.Runtime.CompilerServices;
    using Renvilia.PHP.Syntax;


    #endregion
    /// </summary>
    public interface IInternalNodeSpan
    {
        /// <summary>
        /// Gets physical path to the actual file where the node is declared.
        /// May create a new file for code defined within a macros.
        /// This is the case for non-v-php source code (grammar).
        /// </summary>
        /// <returns></returns>
        string PreparePhysicalPath();
    }
}
