/*
 * Keeps the parsed models of every file named ide.json in a project folder, keyed by normalized
 * path, and raises OnFilesChange whenever that set changes. The constructor finds the folder
 * content service. If a background worker factory also exists, it subscribes to folder events and
 * schedules a first scan half a second later. Content_FileEvent keeps the dictionary in step with
 * file and folder changes. Both paths go through TryParseJson, which reads the file with retries
 * and deserializes it with System.Text.Json. Dispose sets a flag that stops scans and events that
 * are still running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.Model;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using ProjectPath = Renvilia.PHP.ControlFlow.PathUtils;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Laravel
{
    internal sealed class IdeJsonCollection : IDisposable
    {
        /// <summary>
        /// Keys are compared case-insensitively, so paths that differ only in letter case share one
        /// entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, IdeJsonModel> _files = new ConcurrentDictionary<string, IdeJsonModel>(StringComparer.InvariantCultureIgnoreCase);
        private static string _ide_json => "ide.json";

        /// <summary>
        /// Runs the input through TrimFileScheme, then swaps alternate separators for the platform
        /// separator. A file reported as a URI and the same file reported as a plain path therefore
        /// produce one key.
        /// </summary>
        private static string NormalizeFilePath(string pathOrUri) => ProjectPath
            .TrimFileScheme(pathOrUri)
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

        public event EventHandler OnFilesChange;

        private readonly IProjectLogger _logger;
        private readonly IProjectFolderContentService _content;

        /// <summary>
        /// A null project throws. The logger may be null because every log call uses ?. on it.
        /// Without a content service nothing is loaded and the collection stays empty.
        /// </summary>
        public IdeJsonCollection(IProject project)
        {
            if (project is null)
                throw new ArgumentNullException(nameof(project));


            _logger = project.TryGetProjectLogger();
            _content = project.GetService<IProjectFolderContentService>();
            if (_content != null)
            {
                Init(project.GetService<IProjectBackgroundWorkerFactory>());
            }
        }

        /// <summary>
        /// Events are suppressed after Dispose, which also clears all handlers.
        /// </summary>
        private void FireChanged()
        {
            if (!_disposed)
                OnFilesChange?.Invoke(this, EventArgs.Empty);
        }


        private void Init(IProjectBackgroundWorkerFactory worker)
        {
            // Without a worker factory there is neither a subscription nor a scan, so the
            // collection stays empty.
            if (worker is null)
            {
                return;
            }
            // Subscribing before the scan is queued means changes made while the scan runs still
            // reach Content_FileEvent.
            _content.FileEvent += Content_FileEvent;
            worker.RunAsync(LoadAsync);
        }

        private async Task LoadAsync()
        {
            // The _disposed check after the half-second delay keeps a collection disposed in the
            // meantime from scanning.
            await Task.Delay(TimeSpan.FromSeconds(0.5));
            if (_disposed)
                return;
            // The callback runs once per file matching the ide.json filter. Models that are empty
            // are dropped, and one event is raised at the end only if something was stored.
            _content.EnumerateFiles(fpath =>
            {
                var norm = NormalizeFilePath(fpath);
                if (!_disposed && TryParseJson(norm, out var model))
                {
                    if (!model.IsEmpty)
                        _files[norm] = model;
                }
            }, filter: _ide_json);
            if (_files.Count > 0 && !_disposed)
            {
                FireChanged();
            }
        }

        /// <summary>
        /// Parses caller-supplied text instead of reading the disk. Returns false, with no event,
        /// when the file name is not ide.json or parsing fails.
        /// </summary>
        internal bool AddIdeJson(string path, string content)
        {
            if (TryAdd(path, content))
            {
                FireChanged();
                return true;
            }
            return false;
        }

        private bool TryAdd(string path, string content = null)
        {
            var fname = ProjectPath.GetFileName(path.AsSpan());
            // The file name must match ide.json ignoring case. For example, C:\app\IDE.JSON passes
            // and C:\app\config.json does not.
            if (fname.IndexOf('.') >= 0 && fname[0] != '.' && fname.Equals(_ide_json.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                path = NormalizeFilePath(path);
                if (TryParseJson(path, out var model, content))
                {
                    // Replaces any earlier entry for the same normalized path. Unlike the scans,
                    // this stores the model even when it is empty.
                    _files[path] = model;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A name that contains a dot and does not start with one is treated as a file. It is
        /// re-read from disk, and if that fails its entry is removed, which covers deletion and
        /// unreadable content. Any other name is treated as a folder. For a folder, entries matched
        /// to it are dropped and, unless the folder was removed, it is rescanned for ide.json
        /// files.
        /// </summary>
        private void Content_FileEvent(object sender, FolderContentChangedEventArgs e)
        {
            bool changed = false;
            var fname = ProjectPath.GetFileName(e.FullPath.AsSpan());
            if (fname.IndexOf('.') >= 0 && fname[0] != '.')
            {
                if (TryAdd(e.FullPath))
                {
                    changed = true;
                }
                else if (_files.TryRemove(NormalizeFilePath(e.FullPath), out _))
                {
                    changed = true;
                }
            }
            else
            {
                foreach (var item in _files)
                {
                    // Removing entries while iterating is allowed here because
                    // ConcurrentDictionary enumeration does not throw on concurrent changes.
                    if (ProjectPath.IsSubPath(e.FullPath.AsSpan(), item.Key.AsSpan(), out _, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (_files.TryRemove(item.Key, out _))
                        {
                            changed = true;
                        }
                    }
                }

                if (e.Type != FolderContentChangedEventArgs.EventType.Removed)
                {
                    // The rescan starts at the event path. Entries dropped above reappear here if
                    // their files still parse to a non-empty model.
                    _content.EnumerateFiles(fpath =>
                    {
                        if (!_disposed && ProjectPath.IsSubPath(e.FullPath.AsSpan(), fpath.AsSpan(), out _, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (TryParseJson(fpath, out var model) && !model.IsEmpty)
                            {
                                _files[NormalizeFilePath(fpath)] = model;
                                changed = true;
                            }
                        }
                    }, e.FullPath, filter: _ide_json);
                }
            }
            if (changed)
            {
                FireChanged();
            }
        }

        /// <summary>
        /// When content is null, the file is read up to three times while it exists. An
        /// IOException, such as a file locked by a writer, is logged and retried after 10 ms. Any
        /// other exception ends the attempts. A missing file leaves content null, so the method
        /// returns false. A deserialization error or a null result also returns false, and model is
        /// set to default.
        /// </summary>
        private bool TryParseJson(string jsonPath, out IdeJsonModel model, string content = null)
        {
            if (content is null)
            {
                // obtain text content
                for (int i = 0; i < 3 && File.Exists(jsonPath); i++)
                {
                    try
                    {
                        content = File.ReadAllText(jsonPath);
                        break;
                    }
                    catch (Exception e)
                    {
                        _logger?.Log(true, $"Parsing {jsonPath} errored: {e.Message}");

                        if (e is IOException)
                        {
                            // try again
                            Thread.Sleep(10);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            if (content != null)
            {
                try
                {
                    // parsing JSON
                    model = System.Text.Json.JsonSerializer.Deserialize<IdeJsonModel>(content, IdeJsonModel.s_Options);
                    if (model != null)
                    {
                        _logger?.Log(false, $"Loaded {jsonPath} with IDE features ...");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    _logger?.Log(true, $"Parsing {jsonPath} errored: {e.Message}");
                }
            }

            model = default;
            return false;
        }

        public bool IsEmpty => _files.IsEmpty;

        /// <summary>
        /// Lazily walks the live dictionary, so results can reflect updates made during iteration.
        /// </summary>
        public IEnumerable<IdeJsonModel> Enumerate()
        {
            foreach (var file in _files)
            {
                yield return file.Value;
            }
        }

        /// <summary>
        /// Because this is an iterator, the null-selector check only throws when enumeration
        /// begins. Sequences that IsEmptyForSure reports as empty are skipped, and null items are
        /// filtered out of the flattened result.
        /// </summary>
        public IEnumerable<T> Enumerate<T>(Func<IdeJsonModel, IEnumerable<T>> selector)
            where T : class
        {
            if (selector is null)
            {
                throw new ArgumentNullException(nameof(selector));
            }

            foreach (var kv in _files)
            {
                var items = selector(kv.Value);
                if (!items.IsEmptyForSure())
                {
                    foreach (var item in items)
                    {
                        if (item != null)
                        {
                            yield return item;
                        }
                    }
                }
            }
        }

        private bool _disposed;
        public void Dispose()
        {
            // Setting the flag first makes running scans and event handlers stop adding entries or
            // firing.
            _disposed = true;
            OnFilesChange = null;
            if (_content != null)
                _content.FileEvent -= Content_FileEvent;
            _files.Clear();
        }
    }
}
