namespace Renvilia.Utils.EditorConfig
{
    /// <summary>
    /// Defines the context for specific file - file name, path, location within the workspace directory structure.
    /// </summary>
    public interface IConventionContext
    {
        /// <summary>
        /// Resolves the value of specified convention.
        /// </summary>
        /// <param name="name">Convention name.</param>
        /// <param name="value">Result value. Can be <c>null</c>.</param>
        /// <returns>True if the convention has been found, otherwise false.</returns>
        /// <remarks>
        /// If the value is an empty string, method return <c>true</c> and set <paramref name="value"/> to an empty string too.
        /// </remarks>
        bool TryGetConvention(string name, out string value);

        /// <summary>
        /// Determines whether any convention was defined for this context.
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// Gets full path to file the context relates to.
        /// </summary>
        string FullPath { get; }
    }
}
