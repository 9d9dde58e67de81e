/*
 * Keeps the PHAR projects of one workspace project, keyed by PHAR file path and matched
 * case-insensitively, and owns them. Every instance that leaves the dictionary is disposed,
 * whether it is replaced, removed, dropped with its directory or cleared by Dispose. Each change
 * raises ReferencesChanged with the owning workspace project, so listeners can resolve references
 * again after a PHAR is added, replaced or dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Collection of <see cref="PharProject"/> associated with <see cref="WorkspaceProject"/>.
    /// </summary>
    class PharProjectsCollection : IDisposable
    {
        private readonly ConcurrentDictionary<string, PharProject> _phars = new ConcurrentDictionary<string, PharProject>(StringComparer.InvariantCultureIgnoreCase);
        private readonly WorkspaceProject _project;

        public event EventHandler<RefrencesChangedEventArgs> ReferencesChanged;

        public IEnumerable<PharProject> Projects => _phars.Values;

        private void FireReferencesChanged()
        {
            ReferencesChanged?.Invoke(this, new RefrencesChangedEventArgs(_project));
        }

        public PharProjectsCollection(WorkspaceProject project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
        }

        /// <summary>
        /// A PHAR without a file path is ignored and raises no event. Otherwise the event fires
        /// whether the key was new or replaced.
        /// </summary>
        public void AddOrUpdate(PharProject phar)
        {
            if (phar?.PharFilePath != null)
            {
                // AddOrUpdate "lost" the race in a concurrent scenario
                _phars.AddOrUpdate(phar.PharFilePath, phar, (_, oldp) =>
                {
                    oldp.Dispose();
                    return phar;
                });

                FireReferencesChanged();
            }
        }

        public bool Remove(string filePath)
        {
            if (filePath != null && _phars.TryRemove(filePath, out var old))
            {
                old.Dispose();

                FireReferencesChanged();
                return true;
            }

            return false;
        }

        /// <summary>
        /// filePath must not be null, because ConcurrentDictionary.TryGetValue throws
        /// ArgumentNullException on a null key.
        /// </summary>
        public PharProject TryGetPhar(string filePath)
        {
            return _phars.TryGetValue(filePath, out var existing) ? existing : null;
        }

        /// <summary>
        /// Removes files recursively.
        /// </summary>
        /// <param name="uri">The URI of the removed directory.</param>
        /// <returns>Number of removed files.</returns>
        public int RemoveDirectory(ClientUri uri)
        {
            var removed = 0;

            var pathPrefix = uri.TryGetLocalPath(out var path) ? path : uri.Uri;
            // Turns the prefix into forward slashes with exactly one trailing slash, so "C:\lib\"
            // and "C:/lib" both become "C:/lib/". A sibling such as "C:/library/a.phar" then does
            // not match. Keys match only if they also use forward slashes.
            pathPrefix = pathPrefix.Replace('\\', '/').TrimEnd('/') + '/';

            // ConcurrentDictionary allows removal while it is being enumerated. TryRemove skips an
            // entry that another thread removed first, so that entry is not disposed or counted
            // twice.
            foreach (var kv in _phars)
            {
                if (kv.Key.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // try to remove the PhpProject from the dictionary and free allocated memory
                    if (_phars.TryRemove(kv.Key, out var phar))
                    {
                        phar.Dispose();
                        removed++;
                    }
                }
            }

            if (removed != 0)
            {
                FireReferencesChanged();
            }

            return removed;
        }

        public void Dispose()
        {
            foreach (var pp in _phars)
            {
                pp.Value.Dispose();
            }

            _phars.Clear();

            // Raised even when the collection was already empty.
            FireReferencesChanged();
        }
    }
}
