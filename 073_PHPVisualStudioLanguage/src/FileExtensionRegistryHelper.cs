/*
 * Maps a file extension to the GUID of the editor factory that opens it, caching each answer in a
 * case-insensitive concurrent dictionary. A lookup puts a leading dot on the extension and starts
 * a registry monitor on the user's Default Editors key on first use. It then resolves the GUID
 * through an EditorFactory: the user-defined editor first, then the registered one, and the empty
 * GUID if either call throws. When the monitored key or its values change, every cached extension
 * is resolved again, changed entries are overwritten in place, and ExtensionsCacheChanged is
 * raised once if any entry changed. Dispose stops the monitor.
 */
using System;
using System.Collections.Concurrent;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Provides cached access to default editor factory GUID per file name extension.
    /// Monitors for changes to invoke event for the clients.
    /// </summary>
    [System.Runtime.InteropServices.Guid(GuidString)]
    internal sealed class FileExtensionRegistryHelper : IDisposable
    {
        public const string GuidString = "D150C801-108E-48DE-9B2C-370F375D6FD3";

        /// <summary>
        /// Used only for its two lookup methods, with the package passed through; it is never
        /// registered as a real editor factory.
        /// </summary>
        readonly EditorFactory _fakeEditorFactory;
        RegistryMonitor _registrymonitor;
        readonly Package _package;

        /// <summary>
        /// Ordinal ignore-case keys mean ".PHP" and ".php" share one cache entry.
        /// </summary>
        readonly ConcurrentDictionary<string, Guid> _editorsCache = new ConcurrentDictionary<string, Guid>
            (StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets invoked when the default editors change.
        /// </summary>
        public event EventHandler ExtensionsCacheChanged;

        public FileExtensionRegistryHelper(Package package)
        {
            _package = package;
            _fakeEditorFactory = new EditorFactory(package);
        }

        public Guid GetDefaultEditor(string extension)
        {
            // A null or empty extension returns Guid.Empty without caching anything or starting
            // the monitor.
            if (string.IsNullOrEmpty(extension))
            {
                return new Guid();
            }

            // "php" becomes ".php", so every key in the cache starts with a dot.
            if (extension[0] != '.')
            {
                extension = '.' + extension;
            }

            // The monitor is started before the first entry is cached, so registry changes made
            // after any lookup still refresh that entry.
            EnsureMonitor();

            return _editorsCache.GetOrAdd(extension, _extension => ResolveEditorFactory(_extension));
        }

        private Guid ResolveEditorFactory(string extension)
        {
            try
            {
                var result = _fakeEditorFactory.GetUserDefinedEditor(extension);
                // An empty GUID means the user has chosen no editor, so the registered default is
                // used instead.
                if (result == new Guid())
                {
                    result = _fakeEditorFactory.GetRegisteredEditor(extension);
                }

                return result;
            }
            catch
            {
                // The empty result of a failed lookup is cached like any other, and stays until a
                // registry change resolves that extension again.
                return new Guid();
            }
        }

        private void EnsureMonitor()
        {
            // The first check skips the lock once the monitor exists; the second, under the lock,
            // stops two threads that both saw null from creating two monitors.
            if (_registrymonitor == null)
            {
                lock (this)
                {
                    if (_registrymonitor != null)
                    {
                        return;
                    }

                    GuardedOperations.Call(this, () =>
                    {
                        _registrymonitor = new RegistryMonitor(_package.UserRegistryRoot.Name + "\\Default Editors");
                        _registrymonitor.RegChangeNotifyFilter = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value;
                        _registrymonitor.RegChanged += (sender, args) =>
                        {
                            // With nothing cached there is nothing to refresh, and no event is
                            // raised.
                            if (_editorsCache.Count == 0)
                            {
                                return;
                            }

                            // Collects the extensions whose editor changed; only its count is
                            // used, to decide whether to raise the event.
                            var removeKeys = new ValueList<string>();
                            foreach (var item in _editorsCache)
                            {
                                var value = ResolveEditorFactory(item.Key);
                                if (value != item.Value)
                                {
                                    removeKeys.Add(item.Key);
                                    // ConcurrentDictionary allows writes while it is being
                                    // enumerated, so the entry is overwritten without restarting
                                    // the loop.
                                    _editorsCache[item.Key] = value;
                                }
                            }

                            if (removeKeys.Count != 0)
                            {
                                // Raised once per registry notification, however many extensions
                                // changed.
                                ExtensionsCacheChanged?.Invoke(this, EventArgs.Empty);
                            }
                        };
                        _registrymonitor.Start();
                    });
                }
            }
        }

        public void Dispose()
        {
            _registrymonitor?.Dispose();
        }
    }
}
