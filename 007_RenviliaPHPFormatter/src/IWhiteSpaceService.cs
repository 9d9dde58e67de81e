namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Builds indentation and line-break strings following the current formatting settings.
    /// </summary>
    public interface IWhiteSpaceService
    {
        /// <summary>
        /// Returns a string of whitespaces corresponding to the indentation level.
        /// </summary>
        string GetIndentationString(int level = 0, int chars = 0);

        /// <summary>
        /// How to indicate a line break in the currently used convention.
        /// </summary>
        string NewLineString { get; }

        /// <summary>
        /// A string create by calling a newline (depending on the newline setting).
        /// </summary>
        string NewLines(int count = 0);
    }
}

namespace Renvilia.PHP.Formatter.Settings
{
    public enum Wrap
    {
        Off,
        Normal,
        OnEveryItem,
        Always
    }
}
