using Renvilia.PHP.Text;

namespace Renvilia.PHP.CodeSense.Parser
{
    /// <summary>
    /// Abstracts access to a text source.
    /// </summary>
    public interface ITextSource
    {
        /// <summary>
        /// Gets the current version number of the source.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// Gets the length of text source.
        /// </summary>
        int Length { get; }

        /// <summary>
        /// Gets specific text from source.
        /// </summary>
        /// <param name="p">Span specifying the extent of the subtext the caller wants.</param>
        /// <returns>A string containing the requested text.</returns>
        string GetText(Span p);

        /// <summary>
        /// Gets the count of lines in the text source
        /// </summary>
        int LineCount { get; }

        /// <summary>
        /// Returns the extent of the line with the given number; whether numbering starts at zero
        /// or one is left to the implementation.
        /// </summary>
        Span GetLineSpan(int lineNumber);

        /// <summary>
        /// Maps a character offset in the source to the number of the line that contains it.
        /// </summary>
        int GetLineNumberFromPosition(int textOffset);
    }
}
