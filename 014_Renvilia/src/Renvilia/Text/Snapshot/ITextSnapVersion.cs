using System.Collections.Generic;

namespace Renvilia.Text.Snapshot
{
    /// <summary>
    /// One version in the history of a text. Versions are linked forward only, so an old version
    /// does not keep newer ones from being collected, but newer versions never reach older ones.
    /// </summary>
    public interface ITextSnapVersion
    {
        /// <summary>
        /// The number given to this version when it was created.
        /// </summary>
        int VersionNumber { get; }

        /// <summary>
        /// The changes that turn this version into <see cref="Next"/>, ordered by position, with
        /// spans relative to this version's text. Empty while there is no next version.
        /// </summary>
        IReadOnlyList<TextSnapChange> Changes { get; }

        /// <summary>
        /// The version made from this one by <see cref="Changes"/>, or <c>null</c> for the newest.
        /// </summary>
        ITextSnapVersion Next { get; }
    }
}
