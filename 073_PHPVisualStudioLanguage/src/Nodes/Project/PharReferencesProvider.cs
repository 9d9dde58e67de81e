namespace PHP.VisualStudio.Language.Nodes.Project
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Threading.Tasks;
    using Renvilia.VisualStudio.Shell;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.Nodes.Providers;
    using Renvilia.PHP.Syntax;
    using Renvilia.VisualStudio.Composer;
    using PHP.VisualStudio.Language.Nodes.Project.Containers;

    /// <summary>
    /// Gets <see cref="IPharProject"/> instances representing PHARs in the project.
    /// </summary>
    [Export(typeof(IReferencesProvider))]
    public sealed class PharReferencesProvider : IReferencesProvider
    {
        #region IReferencesProvider

        /// <summary>
        /// PHAR projects and projects without a property bag get null; every other project shares
        /// one PharReferences instance.
        /// </summary>
        public IProjectReferences GetReferences(IProject project)
        {
            if (project is IPharProject)
            {
                // phar project itself does not include references
                return null;
            }

            if (!(project is IPropertyCollection))
            {
                return null;
            }

            return PharReferences.GetOrCreate(project);
        }

        #endregion

        #region PharReferences

        /// <summary>
        /// Contains resolved PHARs as <see cref="IReference"/>.
        /// </summary>
        internal sealed class PharReferences : IProjectReferences
        {
            /// <summary>
            /// Gets reference to <see cref="IProject"/> containing this references collection.
            /// </summary>
            public IProject Project { get; }

            public static PharReferences GetOrCreate(IProject project)
            {
                var properties = (IPropertyCollection)project;
                // The instance is cached in the project's property bag, so repeated calls return
                // the same collection and the same file watcher.
                if (!properties.TryGetProperty<PharReferences>(out var references))
                {
                    properties.SetProperty<PharReferences>(references = new PharReferences(project));
                }

                return references;
            }

            private PharReferences(IProject project)
            {
                this.Project = project;
                _lazyUpdate.Elapsed += _lazyUpdate_Elapsed;

                // watch events/PHARs within the project folder
                var fcontent = ProjectFolderContentServiceProvider.GetService(project);
                if (fcontent != null)
                {
                    // traverse files in background
                    Task.Run(() =>
                    {
                        try
                        {
                            foreach (var phar in fcontent.EnumerateFiles(".phar"))
                            {
                                FileAdded(phar);
                            }
                        }
                        catch (Exception ex)
                        {
                            TrackHelpers.TrackException(ex);
                        }
                    });

                    // watch file system content
                    fcontent.FileEvent += (s, e) =>
                        {
                            switch (e.Type)
                            {
                                case FolderContentChangedEventArgs.EventType.Added:
                                    this.FileAdded(e.FullPath);
                                    break;
                                case FolderContentChangedEventArgs.EventType.Deleted:
                                    this.RemovePhar(e.FullPath);
                                    break;
                                // A modified archive is queued again; AddPhar overwrites the entry
                                // under the same path.
                                case FolderContentChangedEventArgs.EventType.Modified: // the file is deleted and added again with new version
                                    this.FileAdded(e.FullPath);
                                    break;
                            }
                        };
                }
            }

            #region Lazy Update

            /// <summary>
            /// Lazily updates a set of filenames to be processed.
            /// </summary>
            private readonly DelayAction _lazyUpdate = new DelayAction();

            /// <summary>
            /// Gets delayed update queue.
            /// Bool flag determines whether ReferencesChanged will be fired (if there is a change).
            /// </summary>
            private readonly ConcurrentDictionary<string, bool> _lazyUpdateSet = new(StringComparer.InvariantCultureIgnoreCase);

            private readonly ConcurrentDictionary<string,IPharProject> _pharfiles = new(StringComparer.InvariantCultureIgnoreCase);

            /// <summary>
            /// Only entries flagged true are queued for processing; each key is removed after
            /// handling, and entries added while this loop runs may be processed now or on the next
            /// tick.
            /// </summary>
            private void _lazyUpdate_Elapsed(object sender, EventArgs e)
            {
                foreach (var k in _lazyUpdateSet)
                {
                    if (k.Value)
                    {
                        QueueBaseFactory.GetOrCreateQueue<ProcessPharFileQueue>().Enqueue(new ProcessPharFileQueue.Task(k.Key, this));
                    }

                    _lazyUpdateSet.TryRemove(k.Key, out _);
                }
            }

            /// <summary>
            /// Adds new file to be processed immediately or lazily.
            /// </summary>
            private void FileAdded(string fname)
            {
                if (Utils.IsPharFile(fname))
                {
                    var projectContainer = this.Project as ProjectContainer;
                    if (projectContainer != null)
                    {
                        // Files the Composer nodes accept are handled there and never become PHAR
                        // references of this project.
                        if (projectContainer.ComposerNodesCollection?.TryHandle(fname, false) == true)
                        {
                            return;
                        }
                    }

                    // Repeated events for one file within the 500 ms delay collapse into a single
                    // processing request.
                    _lazyUpdateSet[fname] = true;
                    _lazyUpdate.InvokeAfter(500);
                }
            }

            #endregion

            /// <summary>
            /// Already processed <see cref="IPharProject"/>s.
            /// </summary>
            public IEnumerable<IPharProject> PharFiles => _pharfiles.Values;

            /// <summary>
            /// Resolves <see cref="IPharProject"/> from given filename in edit-time if present.
            /// </summary>
            /// <param name="filename">Phar filename as it's given in a <c>require</c> statement.</param>
            /// <returns>The phar or <c>null</c> if not found.</returns>
            public IPharProject GetPharByFileName(string filename)
            {
                // Tries an exact full-path match first (case-insensitive); otherwise returns the
                // first entry whose file name matches, so two archives sharing a name in different
                // folders resolve to whichever comes first.
                if (_pharfiles.TryGetValue(filename, out IPharProject phar))
                {
                    return phar;
                }

                // given filename may or may not be complete path

                foreach (var x in _pharfiles)
                {
                    if (string.Equals(System.IO.Path.GetFileName(x.Key), filename, StringComparison.OrdinalIgnoreCase))
                    {
                        return x.Value;
                    }
                }

                return null;
            }

            #region IProjectReferences

            public IEnumerable<IReference> References => this.PharFiles;

            public event EventHandler<RefrencesChangedEventArgs> ReferencesChanged;

            #endregion

            #region Internal API - Add / Remove Phar

            /// <summary>
            /// Registers given <see cref="IPharProject"/> as <see cref="IReference"/>.
            /// </summary>
            /// <param name="phar">The PHAR project.</param>
            public void AddPhar(IPharProject phar)
            {
                ExceptionUtils.ThrowIfNull(phar);

                // Keyed by full path, so adding a PHAR whose path is already present replaces the
                // old entry.
                _pharfiles[phar.PharFilePath] = phar;

                FireChanged();
            }

            /// <summary>
            /// Removes already processed PHAR from project references.
            /// </summary>
            public void RemovePhar(string filename)
            {
                // Also drops any pending lazy update, so a file deleted within the delay is never
                // processed.
                _lazyUpdateSet.TryRemove(filename, out _);
                if (_pharfiles.TryRemove(filename, out var phar))
                {
                    Utils.TryDispose(phar);
                    FireChanged();
                }
            }

            /// <summary>
            /// Removes PHAR referenced in given directory.
            /// </summary>
            /// <param name="pathSpan">Directory which content is to be deleted.</param>
            public void RemovePharInDirectory(ReadOnlySpan<char> pathSpan)
            {
                if (pathSpan.IsEmpty || _pharfiles.Count == 0)
                {
                    return;
                }

                // Trailing separators are trimmed and one separator appended, so "C:\lib\" matches
                // only files inside C:\lib and not a sibling such as C:\library.
                var path = System.IO.Path.GetFullPath(pathSpan.TrimEnd("\\/".AsSpan()).ToString());
                var pathWithSeparatorChar = path + System.IO.Path.DirectorySeparatorChar;

                // Removed entries are disposed, but unlike RemovePhar no ReferencesChanged is
                // raised.
                foreach (var key in _pharfiles)
                {
                    if (key.Key.StartsWith(pathWithSeparatorChar, StringComparison.InvariantCultureIgnoreCase)
                     && _pharfiles.TryRemove(key.Key, out var phar))
                    {
                        Utils.TryDispose(phar);
                    }
                }
            }

            private void FireChanged()
            {
                GuardedOperations.RaiseEvent(this, this.ReferencesChanged, new RefrencesChangedEventArgs(this.Project));
            }

            public void Dispose()
            {
                foreach (var f in _pharfiles)
                {
                    Utils.TryDispose(f.Value);
                }
                _pharfiles.Clear();
            }

            #endregion
        }

        #endregion
    }
}
