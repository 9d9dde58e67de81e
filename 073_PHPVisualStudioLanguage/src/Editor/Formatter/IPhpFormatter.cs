namespace PHP.VisualStudio.Language.Editor.Formatter
{
    /// <summary>
    /// Formats the PHP code of one buffer.
    /// </summary>
    internal interface IPhpFormatter
    {
        /// <summary>
        /// Formats the whole document.
        /// </summary>
        void Format();

        /// <summary>
        /// Formats the PHP code within <paramref name="span"/>; <paramref name="htmlFormatted"/> tells
        /// that the HTML around it has been formatted already.
        /// </summary>
        void FormatPhp(Microsoft.VisualStudio.Text.Span span, bool htmlFormatted = false);
    }
}
