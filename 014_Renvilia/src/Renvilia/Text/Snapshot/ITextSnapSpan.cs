using Renvilia.PHP.Text;

namespace Renvilia.Text.Snapshot
{
    /// <summary>
    /// A span bound to the version of the text it was taken from, so that it can be tracked to
    /// other versions.
    /// </summary>
    public interface ITextSnapSpan
    {
        ITextSnapVersion SnapshotVersion { get; }

        Span Span { get; }
    }
}
