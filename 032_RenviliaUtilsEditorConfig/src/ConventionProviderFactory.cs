/*
 * Builds convention providers for a workspace root. CreateConventionProvider makes a Workspace
 * that reads files through the injected reader factory. When a watcher factory is present, it
 * subscribes a watcher for .editorconfig files whose add, change and remove events invalidate the
 * workspace cache. Disposing the workspace then disposes that watcher.
 */
using Renvilia.Utils.EditorConfig.FileSystem;
using System;
using System.IO;
using System.Text;

namespace Renvilia.Utils.EditorConfig
{
    /// <summary>
    /// Provides instances of <see cref="IConventionProvider"/>.
    /// </summary>
    public class ConventionProviderFactory
    {
        /// <summary>
        /// May be null; providers are then created without change watching. It receives the root
        /// path and a file-name filter.
        /// </summary>
        private readonly Func<string, string, IFileSystemWatcher> _watcherFactory;
        /// <summary>
        /// Returns null instead of throwing when a file cannot be read, so the workspace treats
        /// that directory as having no .editorconfig.
        /// </summary>
        private readonly Func<string, StreamReader> _fileReaderCreator;

        public ConventionProviderFactory()
            : this(CreateFileSystemWatcher, TryOpenFile)
        {
        }

        static IFileSystemWatcher CreateFileSystemWatcher(string path, string filter)
        {
            return new DefaultFileSystemWatcher(path, filter);
        }

        /// <summary>
        /// A missing file or any failure while opening gives null, so an unreadable file is treated
        /// as absent. The reader detects a byte order mark and otherwise decodes as UTF-8.
        /// </summary>
        static StreamReader TryOpenFile(string path)
        {
            try
            {
                return File.Exists(path)
                    ? new StreamReader(path, Encoding.UTF8, true)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        public ConventionProviderFactory(Func<string, string, IFileSystemWatcher> watcherFactory, Func<string, StreamReader> fileReaderCreator)
        {
            _watcherFactory = watcherFactory;
            // The watcher factory may be null, but the reader factory is required.
            _fileReaderCreator = fileReaderCreator ?? throw new ArgumentNullException(nameof(fileReaderCreator));
        }

        /// <summary>
        /// Create <see cref="IConventionProvider"/> instance that internaly optimize the files resolution and watches file changes.
        /// </summary>
        /// <param name="rootPath">The workspace root path.</param>
        public IConventionProvider CreateConventionProvider(string rootPath)
        {
            var provider = new Workspace(rootPath, _fileReaderCreator);

            // hook watcher to monitor changes
            TryHookWatcher(provider);

            return provider;
        }

        /// <summary>
        /// Hooks a file system watcher to detect changes to editorconfig files.
        /// </summary>
        /// <returns>True if file watcher has been connected.</returns>
        bool TryHookWatcher(Workspace workspace)
        {
            // With no watcher factory nothing is hooked and the result is false.
            if (workspace != null && _watcherFactory != null)
            {
                try
                {
                    // The .editorconfig name is passed as the filter, so only those files raise
                    // events.
                    var watcher = _watcherFactory.Invoke(workspace.RootPath, Workspace.EditorConfig);

                    watcher.FileAdded += (w, e) =>
                    {
                        // force is true because a newly added file was never cached, yet the
                        // workspace version must still advance so contexts resolve their sections
                        // again.
                        workspace.InvalidateEditorConfigFile(e.FullPath, true);
                    };

                    watcher.FileChanged += (w, e) =>
                    {
                        // Without force, a version bump happens only when the file was already
                        // cached.
                        workspace.InvalidateEditorConfigFile(e.FullPath, false);
                    };

                    watcher.FileRemoved += (w, e) =>
                    {
                        workspace.InvalidateEditorConfigFile(e.FullPath, false);
                    };

                    // Ties the watcher's lifetime to the workspace: Dispose raises OnDisposed,
                    // which disposes the watcher.
                    workspace.OnDisposed += (w, e) =>
                    {
                        watcher.Dispose();
                    };

                    return true;
                }
                catch
                {
                }
            }

            // Reached when there is no factory, or when creating or subscribing the watcher threw;
            // the workspace still works, but without automatic invalidation.
            return false;
        }
    }
}
