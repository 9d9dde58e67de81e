using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Progression.FileTree
{
    /// <summary>
    /// Keeps the attached collections it created, until they are disposed.
    /// </summary>
    internal interface IAttachedCollectionOwner
    {
        /// <summary>
        /// Forgets <paramref name="collection"/>; returns whether it was known.
        /// </summary>
        bool Remove(IAttachedCollectionSource collection);
    }
}
