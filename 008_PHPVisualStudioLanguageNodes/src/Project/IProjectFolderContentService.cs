/*
 * Serves the files beneath a folder's full path, listed by extension or passed to a callback with
 * an optional path, filter, predicate and cancellation token. It raises an event when the folder
 * content changes and is disposable.
 */
using Renvilia.PHP.Nodes.Project;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    public interface IProjectFolderContentService : IDisposable
    {
        string FullPath { get; }

        /// <summary>
        /// Enumerates the file paths beneath the service <see cref="FullPath"/> path.
        /// </summary>
        IEnumerable<string> EnumerateFiles(string ext = null);

        void EnumerateFiles(Action<string> callback, string path = null, string filter = null, Func<string, bool> predicate = null, System.Threading.CancellationToken cancellation = default);

        event EventHandler<FolderContentChangedEventArgs> FileEvent;
    }
}
