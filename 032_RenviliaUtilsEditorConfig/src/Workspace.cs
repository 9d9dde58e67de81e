using IniParser;
using IniParser.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Renvilia.Utils.EditorConfig
{
    /// <summary>
    /// Manager of <c>.editorconfig</c> files. Responsible for optimizing file resolution and caching files.
    /// </summary>
    class Workspace : IConventionProvider
    {
        internal const string EditorConfig = ".editorconfig";
        /// <summary>
        /// Shared empty result, so a file with no matches allocates nothing.
        /// </summary>
        private static readonly SectionData[] s_emptySections = new SectionData[0];
        private readonly Func<string, StreamReader> _fileReaderCreator;
        public string RootPath { get; }
        /// <summary>
        /// Keyed by the full .editorconfig path, ignoring case. A null value records a folder
        /// without a readable file so it is not probed again.
        /// </summary>
        readonly ConcurrentDictionary<string, IniData> _files = new ConcurrentDictionary<string, IniData>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Gets the workspace version incremented on each update of the configuration.
        /// </summary>
        public int Version { get; private set; }

        public Workspace(string path, Func<string, StreamReader> fileReaderCreator)
        {
            // Stored as a full path without a trailing separator so that prefix checks work.
            RootPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            _fileReaderCreator = fileReaderCreator ?? throw new ArgumentNullException(nameof(fileReaderCreator));
        }

        /// <summary>
        /// A new context per call, and resolution is deferred until first use.
        /// </summary>
        public IConventionContext GetContext(string fileName) => new FileContext(this, fileName);

        /// <summary>
        /// Invalidates cached file.
        /// </summary>
        /// <param name="fullFilePath">Full path to changed file.</param>
        /// <param name="force">Force invalidation even if the file was not loaded yet.</param>
        /// <returns>True if something has been really invalidated.</returns>
        public bool InvalidateEditorConfigFile(string fullFilePath, bool force)
        {
            if (fullFilePath != null)
            {
                // Counts only if the path was cached, or when forced and the path names an
                // .editorconfig file.
                if (_files.TryRemove(fullFilePath, out var newValue) ||
                    (force && fullFilePath.EndsWith(EditorConfig, StringComparison.InvariantCultureIgnoreCase)))   // force
                {
                    // The new version makes every FileContext re-resolve on its next access.
                    Version++;
                    InvokeOnChange(fullFilePath);
                    return true;
                }
            }

            return false;
        }

        public bool InvalidateDirectory(string path)
        {
            int count = 0;

            if (!string.IsNullOrEmpty(path))
            {
                // The trailing separator keeps "C:\ws\a" from matching files under "C:\ws\ab".
                path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                foreach (var pair in _files)
                {
                    // Entries cached as null are removed but not counted, so clearing only those
                    // raises no change.
                    if (pair.Key.StartsWith(path, StringComparison.InvariantCultureIgnoreCase) &&
                        _files.TryRemove(pair.Key, out var value) &&
                        value != null)
                    {
                        count++;
                    }
                }
            }

            if (count != 0)
            {
                Version++;
                InvokeOnChange(path);
                return true;
            }

            return false;
        }

        public event EventHandler OnChange;
        public event EventHandler OnDisposed;

        public void Dispose()
        {
            // Raised first so the hooked watcher stops before handlers and cache are dropped.
            OnDisposed?.Invoke(this, EventArgs.Empty);
            OnDisposed = null;
            OnChange = null;
            _files.Clear();
        }

        /// <summary>
        /// Raises <see cref="OnChange"/> event.
        /// </summary>
        private void InvokeOnChange(string relatedFilePath)
        {
            // Subscriber exceptions are swallowed so they cannot abort the invalidation that
            // raised them.
            var handler = OnChange;
            if (handler != null)
            {
                try { handler(this, EventArgs.Empty); }
                catch { }
            }
        }

        /// <summary>
        /// Finds all applicable conventions for file with specified <paramref name="fullPath"/>. Never <c>null</c>.
        /// </summary>
        /// <remarks>
        /// Goes from its directory up to the <see cref="RootPath"/> directory and
        /// eventually ".editorconfig" file must be placed in each directory to contribute "sections".
        /// Each section is an application rule if path matches the section pattern.
        /// </remarks>
        public IList<SectionData> ResolveSections(string fullPath)
        {
            // The list is created only on the first match.
            List<SectionData> result = null;

            // go through all directories up to Root and autoload .editorconfig files
            for (var dir = Path.GetDirectoryName(fullPath); dir != null; dir = Path.GetDirectoryName(dir))
            {
                if (dir.StartsWith(RootPath, StringComparison.InvariantCultureIgnoreCase) == false)
                    break;

                // read directory .editorconfig
                var ini = GetIniData(dir);
                var sections = ini?.Sections;

                if (sections != null)
                {
                    // find applicable sections
                    foreach (var section in sections)
                    {
                        if (section != null || string.IsNullOrEmpty(section.SectionName))
                        {
                            var match = GlobHelper.GlobToPredicate(section.SectionName);

                            // Regex patterns are matched from the end of this folder's path, so
                            // they apply to the part of the path relative to the .editorconfig.
                            // Extension and name checks still see the whole path.
                            if (match(fullPath, dir.Length))
                            {
                                (result ?? (result = new List<SectionData>())).Add(section);
                            }
                        }
                    }
                }
            }
            
            return result ?? (IList<SectionData>)s_emptySections;
        }

        /// <summary>
        /// Gets <see cref="IniData"/> for given directory, <c>null</c> if <c>.editorconfig</c> does not exist in given directory.
        /// Shared data among all queries.
        /// </summary>
        private IniData GetIniData(string dir)
        {
            // One cache entry per folder, whether or not the file exists.
            var filename = Path.Combine(Path.GetFullPath(dir), EditorConfig);
            if (filename.StartsWith(RootPath, StringComparison.InvariantCultureIgnoreCase))
            {
                // GetOrAdd may run this factory more than once under concurrent calls, but only
                // one result is stored.
                return _files.GetOrAdd(filename, _filename =>
                {
                    using (var file = _fileReaderCreator(_filename))
                    {
                        if (file != null)
                            try
                            {
                                var parser = new FileIniDataParser();
                                // Invalid lines are skipped and repeated section headers allowed,
                                // instead of rejecting the whole file. Any other parse failure is
                                // cached as null, the same as a missing file.
                                parser.Parser.Configuration.SkipInvalidLines = true;
                                parser.Parser.Configuration.AllowDuplicateSections = true;
                                return parser.ReadData(file);
                            }
                            catch
                            {
                            }
                    }

                    return null;
                });
            }

            return null;
        }
    }
}
