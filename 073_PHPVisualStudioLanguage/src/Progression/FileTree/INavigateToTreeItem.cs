namespace PHP.VisualStudio.Language.Progression.FileTree
{
    /// <summary>
    /// A tree item that opens its source when activated.
    /// </summary>
    internal interface INavigateToTreeItem
    {
        /// <summary>
        /// Opens the item's source (in the preview tab when <paramref name="preview"/>); returns whether it was opened.
        /// </summary>
        bool NavigateTo(bool preview);
    }
}
