/*
 * Adapts a recursive System.IO.FileSystemWatcher to the IFileSystemWatcher events. Created,
 * changed, deleted and renamed notifications become added, changed and removed paths. Exceptions
 * thrown by subscribers are swallowed, so one failing handler does not stop the notifications.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Renvilia.Utils.EditorConfig.FileSystem
{
    public class DefaultFileSystemWatcher : IFileSystemWatcher
    {
        public event EventHandler<FileChangedEventArgs> FileAdded;
        public event EventHandler<FileChangedEventArgs> FileRemoved;
        public event EventHandler<FileChangedEventArgs> FileChanged;
        private FileSystemWatcher _watcher;

        public DefaultFileSystemWatcher(string rootPath, string filter)
        {
            // With an empty root, or when creating the watcher throws (for example for a missing
            // directory), _watcher stays null and no events are ever raised.
            if (string.IsNullOrEmpty(rootPath)) return;

            try
            {
                _watcher = InitializeFileSystemWatcher(rootPath, filter ?? "*.*");
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            // Clearing the field makes repeated calls do nothing.
            if (_watcher != null)
            {
                _watcher.Dispose();
                _watcher = null;
            }
        }

        private FileSystemWatcher InitializeFileSystemWatcher(string rootPath, string filter)
        {
            // Only file name and last-write changes are reported. Subdirectories are included, so
            // matching files in nested directories are seen too.
            var watcher = new FileSystemWatcher(rootPath, filter)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };

            watcher.Deleted += Watcher_Deleted;
            watcher.Renamed += Watcher_Renamed;
            watcher.Changed += Watcher_Changed;
            watcher.Created += Watcher_Created;

            return watcher;
        }

        private void Invoke(EventHandler<FileChangedEventArgs> handler, string fname)
        {
            if (handler != null)
            {
                try { handler.Invoke(this, new FileChangedEventArgs(fname)); }
                catch { }
            }
        }

        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            Invoke(FileAdded, e.FullPath);
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            Invoke(FileChanged, e.FullPath);
        }

        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            // A rename is reported as removal of the old path followed by addition of the new one,
            // so subscribers update both paths.
            Invoke(FileRemoved, e.OldFullPath);
            Invoke(FileAdded, e.FullPath);
        }

        private void Watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            Invoke(FileRemoved, e.FullPath);
        }
    }
}
