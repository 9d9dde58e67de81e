/*
 * Lists the files of a folder tree on disk and, if watching is enabled and the folder exists at
 * construction, raises a file system watcher's notifications through FileEvent. The list-returning
 * EnumerateFiles collects its result through the callback overload. That overload walks folders
 * with an explicit stack and applies the extension filter before any predicate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Lists the files under a folder on disk and, when it may watch, reports their changes through a file system watcher.
    /// </summary>
    public sealed class FolderContentService : IProjectFolderContentService
    {
        public string FullPath { get; }

        public event EventHandler<FolderContentChangedEventArgs> FileEvent;

        FileSystemWatcher _watcher;

        /// <param name="fullPath">The root folder.</param>
        /// <param name="canWatch">Whether changes under the folder are watched and reported by <see cref="FileEvent"/>.</param>
        public FolderContentService(string fullPath, bool canWatch)
        {
            FullPath = fullPath ?? throw new ArgumentNullException(nameof(fullPath));

            // If watching is off or the folder is absent at this point, no watcher is made and
            // FileEvent is never raised.
            if (canWatch && Directory.Exists(fullPath))
            {
                _watcher = new FileSystemWatcher(fullPath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                };
                _watcher.Created += (s, e) => Raise(FolderContentChangedEventArgs.EventType.Created, e.FullPath);
                _watcher.Changed += (s, e) => Raise(FolderContentChangedEventArgs.EventType.Changed, e.FullPath);
                _watcher.Deleted += (s, e) => Raise(FolderContentChangedEventArgs.EventType.Deleted, e.FullPath);
                _watcher.Renamed += (s, e) =>
                {
                    // a rename is the old path gone and the new one created
                    Raise(FolderContentChangedEventArgs.EventType.Deleted, e.OldFullPath);
                    Raise(FolderContentChangedEventArgs.EventType.Created, e.FullPath);
                };
                // Raising starts only after every handler is attached.
                _watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// With no subscribers the notification is dropped.
        /// </summary>
        void Raise(FolderContentChangedEventArgs.EventType type, string path) => FileEvent?.Invoke(this, new FolderContentChangedEventArgs(type, path));

        public IEnumerable<string> EnumerateFiles(string ext = null)
        {
            var files = new List<string>();
            // A null path starts at FullPath; ext goes through Matches, so "php" without a dot
            // must equal the whole file name.
            EnumerateFiles(files.Add, null, ext);
            return files;
        }

        public void EnumerateFiles(Action<string> callback, string path = null, string filter = null, Func<string, bool> predicate = null, CancellationToken cancellation = default)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            // Subfolders pushed last are popped first, so with subfolders a then b, b's subtree is
            // walked before a's.
            var folders = new Stack<string>();
            folders.Push(path ?? FullPath);

            while (folders.Count != 0)
            {
                // Cancellation is checked once per folder, not per file.
                cancellation.ThrowIfCancellationRequested();

                var folder = folders.Pop();
                string[] files, subfolders;
                try
                {
                    // If either call fails, that folder and its whole subtree are skipped.
                    files = Directory.GetFiles(folder);
                    subfolders = Directory.GetDirectories(folder);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // missing or inaccessible folder has no files
                    continue;
                }

                foreach (var file in files)
                {
                    // The predicate only sees files that already passed the filter.
                    if (Matches(file, filter) && (predicate == null || predicate(file)))
                    {
                        callback(file);
                    }
                }

                foreach (var subfolder in subfolders)
                {
                    folders.Push(subfolder);
                }
            }
        }

        /// <summary>
        /// ".ext" and "*.ext" match the end of the path, other filters match the file name.
        /// </summary>
        static bool Matches(string path, string filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                return true;
            }

            if (filter[0] == '.')
            {
                // ".php" matches "c:\src\b.PHP" because case is ignored.
                return path.EndsWith(filter, StringComparison.OrdinalIgnoreCase);
            }

            if (filter[0] == '*')
            {
                // "*.php" is compared as ".php"; "*php" also matches "b.xphp", and "*" alone
                // matches every file.
                return path.EndsWith(filter.Substring(1), StringComparison.OrdinalIgnoreCase);
            }

            // Other filters, including "a*.php", are compared literally to the file name.
            return string.Equals(Path.GetFileName(path), filter, StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
            // The exchange makes a second Dispose call a no-op.
            Interlocked.Exchange(ref _watcher, null)?.Dispose();
        }
    }
}
