namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    /// <summary>
    /// A snapshot of the error list entries of one file.
    /// </summary>
    internal interface IErrorItemsSnapshot
    {
        /// <summary>
        /// Called when the file leaves the error list (it was closed or removed from its project).
        /// </summary>
        void OnFileRemoved();
    }
}
