using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Package;

namespace Renvilia.VisualStudio.Shell
{
    /// <summary>
    /// Provides a list of supported editor factories for a specified file extension.
    /// </summary>
    public interface IFileExtensionRegistryHelper
    {
        /// <summary>
        /// Gets the editor registered for given extension.
        /// </summary>
        /// <param name="extension">The extension (with a leading dot).</param>
        /// <returns>The editor factory identifier if an editor is specified. <see cref="Guid.Empty"/> otherwise.</returns>
        Guid GetDefaultEditor(string extension);

        /// <summary>
        /// Invoked when cached extensions are invalidated.
        /// </summary>
        event EventHandler ExtensionsCacheChanged;
    }

    /// <summary>
    /// Helper for querying File extension registry
    /// </summary>
    sealed class FileExtensionRegistryHelper : IFileExtensionRegistryHelper, IDisposable
    {
        readonly Package _package;
        readonly EditorFactory _fakeEditorFactory;
        RegistryMonitor _registrymonitor;

        public event EventHandler ExtensionsCacheChanged;

        /// <summary>
        /// Dictionary of already resolved default editors.
        /// </summary>
        readonly Dictionary<string, Guid> _editorsCache = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        public FileExtensionRegistryHelper(Package package)
        {
            _package = package;
            _fakeEditorFactory = new EditorFactory(package);
        }

        public Guid GetDefaultEditor(string extension)
        {
            // Null or empty input is neither cached nor starts the monitor.
            if (string.IsNullOrEmpty(extension))
            {
                return Guid.Empty;
            }

            // normalize
            if (extension[0] != '.')
            {
                // For example, "php" becomes ".php". Keys also compare case-insensitively, so
                // ".PHP" shares the same entry.
                extension = "." + extension;
            }

            // in cache?
            Guid dueditor;
            // The lookup and the store are locked separately, so two threads missing on one
            // extension may both resolve it; the later write simply overwrites the first.
            lock (_editorsCache)
            {
                if (_editorsCache.TryGetValue(extension, out dueditor))
                {
                    return dueditor;
                }
            }

            // otherwise the custom editor set by user, or the registered one
            dueditor = _fakeEditorFactory.GetUserDefinedEditor(extension);

            // A user-chosen editor takes priority. Guid.Empty means no user choice, so the
            // registered default is used instead.
            if (dueditor == Guid.Empty)
            {
                dueditor = _fakeEditorFactory.GetRegisteredEditor(extension);
            }

            // The monitor starts on the first cache miss, so the cache is cleared only by changes
            // made after some editor was looked up.
            EnsureMonitor();

            // cache result
            UpdateCache(extension, dueditor);

            return dueditor;
        }

        /// <summary>
        /// Checks whether we are monitoring Registry changes.
        /// Starts monitoring if necessary.
        /// </summary>
        void EnsureMonitor()
        {
            if (this._registrymonitor == null)
            {
                lock (this)
                {
                    // Checked again under the lock so that only one monitor is created.
                    if (this._registrymonitor == null)
                    {
                        GuardedOperations.Call(this, () =>
                        {
                            // The key is opened read-only, and both subkey and value changes are
                            // watched.
                            this._registrymonitor = new RegistryMonitor(_package.UserRegistryRoot.OpenSubKey("Default Editors", false))
                            {
                                RegChangeNotifyFilter = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value,
                            };

                            this._registrymonitor.RegChanged += (sender, args) =>
                            {
                                lock (_editorsCache)
                                {
                                    // Listeners are notified only when cached entries were
                                    // actually dropped.
                                    if (_editorsCache.Count == 0)
                                    {
                                        return;
                                    }

                                    _editorsCache.Clear();
                                }

                                // Copying the delegate keeps a handler that unsubscribes
                                // concurrently from causing a null invocation. The event is raised
                                // outside the lock.
                                var eh = ExtensionsCacheChanged; // copy

                                if (eh != null)
                                {
                                    eh.Invoke(this, EventArgs.Empty);
                                }
                            };
                            this._registrymonitor.Start();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Updates the cache content.
        /// </summary>
        void UpdateCache(string extension, Guid editor)
        {
            lock (_editorsCache)
            {
                _editorsCache[extension] = editor;
            }
        }

        #region IDisposable

        public void Dispose()
        {
            var registrymonitor = this._registrymonitor;
            if (registrymonitor != null && registrymonitor.IsMonitoring)
            {
                registrymonitor.Stop();
            }
        }

        #endregion
    }
}
