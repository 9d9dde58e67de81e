namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Implementations decide how level and chars combine; both default to zero when omitted.
    /// </summary>
    public interface ITextService
    {
        /// <summary>
        /// Returns indentation string of the required block level or amount of characters.
        /// </summary>
        string GetIndentationString(int level = 0, int chars = 0);

        /// <summary>
        /// New line string.
        /// </summary>
        string NewLineString { get; }
    }
}
