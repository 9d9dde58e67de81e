namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Gets library function/class summaries in different languages.
    /// </summary>
    public interface ILocalizedLibrary
    {
        /// <summary>
        /// Summaries are read and written per LocalizedSummaryKey.
        /// </summary>
        string this[LocalizedSummaryKey key] { get; set; }
    }
}
