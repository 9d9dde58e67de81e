/*
 * Carries out the publisher operations against a folder on disk whose path is the profile's
 * PublishUrl. Each remote path is built from a '/'-separated directory below that root plus a
 * name. Uploads, downloads, listings and deletions are plain file-system calls, done synchronously
 * and handed back as completed tasks. Failures surface as exceptions rather than as a false
 * result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.Publish
{
    /// <summary>
    /// Publishes to a folder: remote paths are paths below <see cref="FileSystemPublishProfile.PublishUrl"/>.
    /// </summary>
    class FileSystemPublisher : IPublisher
    {
        private readonly string _root;

        public FileSystemPublisher(FileSystemPublishProfile profile)
        {
            _root = profile.PublishUrl;
        }

        /// <summary>
        /// Turns '/' into '\' and joins the parts: root "C:\site", dir "css/img" and name "a.png"
        /// give "C:\site\css\img\a.png". An empty dir or name adds nothing, so the default name
        /// yields the folder itself.
        /// </summary>
        private string GetPath(string relativeDir, string name = "")
            => Path.Combine(_root, relativeDir.Replace('/', '\\'), name.Replace('/', '\\'));

        public Task OpenAsync(CancellationToken cancellation)
        {
            // The root must already exist; it is not created, so a missing target stops the
            // publish at open time.
            if (!Directory.Exists(_root))
            {
                throw new DirectoryNotFoundException(_root);
            }

            return Task.CompletedTask;
        }

        public Task CloseAsync(CancellationToken cancellation) => Task.CompletedTask;

        public Task<IEnumerable<PublishFileInfo>> ListFilesAsync(string relativeDir, CancellationToken cancellation)
        {
            var dir = GetPath(relativeDir);
            // Folders come first, then files, by name only, with the last argument marking
            // folders. ToList runs the listing now, so a missing folder throws here.
            var result = Directory.GetDirectories(dir).Select(d => new PublishFileInfo(null, Path.GetFileName(d), true))
                .Concat(Directory.GetFiles(dir).Select(f => new PublishFileInfo(null, Path.GetFileName(f), false)));
            return Task.FromResult<IEnumerable<PublishFileInfo>>(result.ToList());
        }

        public Task<bool> GetFilesAsync(string relativeDir, IEnumerable<PublishFileInfo> files, CancellationToken cancellation)
        {
            foreach (var file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                var source = GetPath(relativeDir, file.Name);
                if (file.IsFolder)
                {
                    // Downloads go the other way: the item under the root is copied to the file's
                    // FullPath, overwriting it, and whole folders are copied recursively.
                    CopyFolder(source, file.FullPath, cancellation);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath));
                    File.Copy(source, file.FullPath, true);
                }
            }

            return Task.FromResult(true);
        }

        private static void CopyFolder(string source, string target, CancellationToken cancellation)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                cancellation.ThrowIfCancellationRequested();
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }

            foreach (var dir in Directory.GetDirectories(source))
            {
                CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)), cancellation);
            }
        }

        public Task<bool> DeleteFilesAsync(string relativeDir, IEnumerable<PublishFileInfo> files, CancellationToken cancellation)
        {
            foreach (var file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                var path = GetPath(relativeDir, file.Name);
                if (file.IsFolder)
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    File.Delete(path);
                }
            }

            return Task.FromResult(true);
        }

        public Task<bool> PutFilesAsync(string relativeDir, IEnumerable<PublishFileInfo> files, CancellationToken cancellation)
        {
            // Creates the target folder and any parents, doing nothing if it already exists.
            // Cancellation is checked before each copy, so a stop can leave some files already
            // overwritten.
            Directory.CreateDirectory(GetPath(relativeDir));
            foreach (var file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                File.Copy(file.FullPath, GetPath(relativeDir, file.Name), true);
            }

            return Task.FromResult(true);
        }
    }
}
