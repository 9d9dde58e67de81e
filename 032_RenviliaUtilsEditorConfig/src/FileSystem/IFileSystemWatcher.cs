/*
 * Declares added, removed and changed notifications, each carrying a full path, which the factory
 * subscribes to in order to invalidate cached .editorconfig files.
 */
using System;

namespace Renvilia.Utils.EditorConfig.FileSystem
{
    public interface IFileSystemWatcher : IDisposable
    {
        event EventHandler<FileChangedEventArgs> FileAdded;
        event EventHandler<FileChangedEventArgs> FileRemoved;
        event EventHandler<FileChangedEventArgs> FileChanged;
    }
}
