namespace Renvilia.Text.Snapshot
{
    /// <summary>
    /// The object whose text the snapshots capture, such as an open document.
    /// </summary>
    public interface ITextSnapOwner
    {
        /// <summary>
        /// The newest snapshot of the owner's text.
        /// </summary>
        ITextSnap CurrentSnapshot { get; }
    }
}
