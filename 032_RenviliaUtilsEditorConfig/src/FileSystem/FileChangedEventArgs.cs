/*
 * Carries the full path of the file that a watcher event refers to; the path is required and never
 * null.
 */
using System;

namespace Renvilia.Utils.EditorConfig.FileSystem
{
    public class FileChangedEventArgs : EventArgs
    {
        public string FullPath { get; }

        public FileChangedEventArgs(string fullpath)
        {
            FullPath = fullpath ?? throw new ArgumentNullException(nameof(fullpath));
        }
    }
}
