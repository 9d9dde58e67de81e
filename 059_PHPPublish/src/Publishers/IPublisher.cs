using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.Publish
{
    /// <summary>
    /// Connection to a publish target. In the file lists, <see cref="PublishFileInfo.Name"/> is the
    /// remote path below the given remote folder and <see cref="PublishFileInfo.FullPath"/> the
    /// local path.
    /// </summary>
    interface IPublisher
    {
        Task OpenAsync(CancellationToken cancellation);

        Task CloseAsync(CancellationToken cancellation);

        /// <summary>
        /// Lists the immediate files and folders of <paramref name="relativeDir"/>; the result has no local paths.
        /// </summary>
        Task<IEnumerable<PublishFileInfo>> ListFilesAsync(string relativeDir, CancellationToken cancellation);

        /// <summary>
        /// Downloads the given files, and folders with all their content, of <paramref name="relativeDir"/> to their local paths.
        /// </summary>
        Task<bool> GetFilesAsync(string relativeDir, IEnumerable<PublishFileInfo> files, CancellationToken cancellation);

        /// <summary>
        /// Deletes the given files, and folders with all their content, of <paramref name="relativeDir"/>.
        /// </summary>
        Task<bool> DeleteFilesAsync(string relativeDir, IEnumerable<PublishFileInfo> files, CancellationToken cancellation);

        /// <summary>
        /// Uploads the given local files to <paramref name="relativeDir"/>, creating the folder when it is missing.
        /// </summary>
        Task<bool> PutFilesAsync(string relativeDir, IEnumerable<PublishFileInfo> files, CancellationToken cancellation);
    }
}
