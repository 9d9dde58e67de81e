namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Messages of the formatter.
    /// </summary>
    internal static class Resources
    {
        /// <summary>Formatted code has different contents than the original code, at line {0}.</summary>
        internal static string FormattingContentsDoNotMatch => "Formatting would change the code, not only its whitespace, at line {0}. The document was not formatted.";
    }
}
