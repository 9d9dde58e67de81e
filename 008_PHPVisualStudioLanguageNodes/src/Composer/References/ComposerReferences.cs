using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Composer.Project;
using PHP.VisualStudio.Language.Nodes.Composer.Model;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Common;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System.Runtime.CompilerServices;
using Renvilia.PHP.ControlFlow;

namespace PHP.VisualStudio.Language.Nodes.Composer.References
{
    /// <summary>
    /// Keeps one ComposerNodeReferences per composer.json node and rebuilds it whenever that node
    /// is replaced. ReferencesChanged is raised after any add or remove and after each background
    /// merge.
    /// </summary>
    internal class ComposerReferences : Renvilia.PHP.Nodes.Providers.IProjectReferences, IDisposable
    {
        /// <summary>
        /// Whether background workers are processing references at the moment.
        /// </summary>
        public static bool IsLoadPending => LoadingCounter.Count > 0;

        /// <summary>
        /// Shared by every instance. It counts synchronous node setup and each background worker
        /// until that worker has finished its cache and source pass, so IsLoadPending stays true
        /// across the hand-off to the worker thread.
        /// </summary>
        public static AwaitableCounter LoadingCounter { get; } = new AwaitableCounter();

        /// <summary>
        /// Collection of references per <see cref="ComposerNode"/> - actually per `composer.json`.
        /// </summary>
        private readonly ConcurrentDictionary<ComposerNode, ComposerNodeReferences> _packages = new ConcurrentDictionary<ComposerNode, ComposerNodeReferences>();

        /// <summary>
        /// Subscribing to this collection's events ties its lifetime to this object, so the events
        /// must be detached in Dispose.
        /// </summary>
        private readonly ComposerNodesCollection _nodes; // strong ref
        private readonly IProject _project;
        private bool _disposed;

        public ComposerReferences(IProject project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            // Null means the project offers no Composer nodes. In that case nothing is subscribed
            // and References stays empty.
            _nodes = (ComposerNodesCollection)project.GetService<IComposerNodesCollection>();

            if (_nodes != null)
            {
                _nodes.OnComposerNodeChanged += OnComposerNodeChanged;
                _nodes.OnVendorFileChanged += OnVendorFileChanged;

                foreach (var n in _nodes.Nodes)
                {
                    // Replays every existing node as a change from itself to itself, so nodes
                    // present before subscription get the same setup as later ones.
                    OnComposerNodeChanged(_nodes, new ComposerNodeChangeEventArgs() { OldNode = n, NewNode = n });
                }
            }
        }

        /// <summary>
        /// Sleep some time while updating files is in progress
        /// to give files a chance to be updated.
        /// </summary>
        bool CooldownAndReady(ComposerNode node)
        {
            // Blocks the calling thread, in 100 ms steps, until CoolDownTime has passed since the
            // last write seen by the collection. It returns false as soon as this object or the
            // node is disposed, and callers then abandon their work.
            while (!_disposed && !node.IsDisposed)
            {
                // add cooldown:
                var now = DateTime.UtcNow;
                // For example, a last write at 10:00:00 with the default 2 s cooldown keeps
                // looping until 10:00:02.
                if (now < _nodes.LastWriteTimeUtc + ComposerReferencesSetup.CoolDownTime)
                {
                    Thread.Sleep(100); // quick recheck
                    continue;
                }

                return true;
            }

            //
            return false;
        }

        /// <summary>
        /// Only nodes with a registered references entry receive vendor file changes. Changes for
        /// other nodes are dropped.
        /// </summary>
        void OnVendorFileChanged(object sender, VendorFileChangeEventArgs e)
        {
            if (TryGetComposerNode(e.Node, out var refs))
            {
                refs.OnVendorFileChanged(sender, e);
            }
        }

        /// <summary>
        /// Removal is done before the add. When OldNode and NewNode are the same instance, the old
        /// entry must leave the dictionary first, or TryAdd would fail and the new packages would
        /// be discarded.
        /// </summary>
        void OnComposerNodeChanged(object sender, ComposerNodeChangeEventArgs e)
        {
            bool changed = false;

            changed |= TryRemoveComposerNode(e.OldNode);

            //
            LoadingCounter.Increment();
            // The counter stays raised while TryAddComposerNode runs. Inside it, the worker takes
            // its own increment before this one is released, so IsLoadPending never drops to false
            // in between.
            try
            {
                // we would like to initialize as soon as possible synchronously,
                // but worst case has to be done asynchronously since it might take a long time.
                // gets removed by just reading the package names from JSON first:

                changed |= TryAddComposerNode(e.NewNode);
            }
            finally
            {
                LoadingCounter.Decrement();
            }

            // Listeners are notified only once per change, after both the remove and the add have
            // been applied.
            if (changed)
            {
                FireChanged();
            }
        }

        /// <summary>
        /// The removed entry is disposed here, which disposes its packages.
        /// </summary>
        bool TryRemoveComposerNode(ComposerNode node)
        {
            if (node != null && _packages.TryRemove(node, out var nodeReferences))
            {
                nodeReferences.Dispose();
                return true;
            }

            return false;
        }

        bool TryAddComposerNode(ComposerNode node)
        {
            // Nodes without an installed model get no entry. This is not reported as a change.
            if (node != null && node.InstalledModel != null)
            {
                var newpackages = new ComposerNodeReferences(CreatePackages(node));

                // If another entry already exists for the node, the new packages are disposed and
                // false is returned.
                if (_packages.TryAdd(node, newpackages))
                {
                    if (!newpackages.IsEmpty)
                    {
                        // merge asynchronously:

                        var workers = _project.GetService<IProjectBackgroundWorkerFactory>();
                        if (workers == null)
                        {
                            _project.LogError("IProjectBackgroundWorkerFactory could not been resolved.");
                            // The entry stays registered with its unparsed packages, and the
                            // change is still reported even though no worker will run.
                            return true; // return anyway!
                        }

                        //
                        LoadingCounter.Increment();
                        // The decrement can be reached from three places: the finally after source
                        // parsing, the outer finally, and ContinueWith. The exchange makes sure
                        // only the first of them decrements the counter.
                        int loadingDecremented = 0;
                        Action loadingDecrementOnce = () =>
                        {
                            if (Interlocked.Exchange(ref loadingDecremented, 1) == 0)
                            {
                                LoadingCounter.Decrement();
                            }
                        };

                        //
                        workers.RunAsync(async () =>
                        {
                            // If the node was removed before the worker started, the ContinueWith
                            // still releases the counter.
                            if (node.IsDisposed) return;

                            //
                            Interlocked.Increment(ref ComposerReferencesSetup._pendingWorkers);
                            try
                            {
                                // 1: try to initialize purely from cache without parsing source files first,
                                //  that should be fast enough,

                                await InitializeFromCacheFastAsync(node, newpackages);
                            }
                            catch (Exception ex)
                            {
                                // error while processing packages:
                                _project.LogError($"Processing packages from cache errored: {ex.Message}");
                            }

                            try
                            {
                                // 2: if references are not complete, initialize synchonously from source files in background
                                // and put data in the cache,

                                bool waitForChangesAndCache = false;
                                try
                                {
                                    // give some time to project to update files:
                                    if (!CooldownAndReady(node)) return;

                                    // read source files and collect table:
                                    waitForChangesAndCache = await BackgroundInitializeAsync(node, newpackages);
                                }
                                catch (Exception ex)
                                {
                                    // error while processing packages:
                                    _project.LogError($"Processing packages errored: {ex.Message} at {ex.StackTrace}");
                                }
                                finally
                                {
                                    // The counter is released once cache and source parsing are
                                    // done. Polling for changes in step 3 can last indefinitely
                                    // and does not hold IsLoadPending.
                                    loadingDecrementOnce();
                                }

                                // 3: for each package that has "waitForChanges":
                                // poll for changes of the underlying files and update references,
                                if (waitForChangesAndCache)
                                {
                                    try
                                    {
                                        // Blocks this worker thread until no package has dirty or
                                        // recently read files, then stores parsed packages in the
                                        // stub cache.
                                        WaitForChangesAndCache(node, newpackages);
                                    }
                                    catch (Exception ex)
                                    {
                                        // error while processing packages:
                                        _project.LogError($"Processing packages errored: {ex.Message} at {ex.StackTrace}");
                                    }
                                }

                                // node has been removed in the meantime:
                                if (node.IsDisposed)
                                {
                                    // If the node was replaced meanwhile, its entry has already
                                    // been disposed, so nothing is merged.
                                    return;
                                }

                                // store final results in references (fires change):
                                newpackages.Merge(node.InstalledJsonPath, node.VendorPath, _project.Tables);
                                // Merge turns packages that have a model into one merged library
                                // node. Listeners are notified so they pick up the new reference
                                // set.
                                FireChanged();
                            }
                            finally
                            {
                                // finish:
                                Interlocked.Decrement(ref ComposerReferencesSetup._pendingWorkers);
                                loadingDecrementOnce();
                            }

                        }).ContinueWith((_) => loadingDecrementOnce());
                    }

                    return true;
                }
                else
                {
                    newpackages.Dispose();
                }
            }

            return false;
        }

        bool TryGetComposerNode(ComposerNode node, out ComposerNodeReferences packages)
        {
            return _packages.TryGetValue(node, out packages);
        }

        void FireChanged()
        {
            //
            if (!_disposed)
            {
                try
                {
                    // A failing handler is logged and not passed on to the code that triggered the
                    // change.
                    ReferencesChanged?.Invoke(this, new Renvilia.PHP.Nodes.Providers.RefrencesChangedEventArgs(_project));
                }
                catch (Exception ex)
                {
                    _project.LogError($"Updating references error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Initializes all packages that can be initialized fast enough from cache before we can actually read sources.
        /// </summary>
        /// <returns>Number of loaded stubs.</returns>
        private async Task<int> InitializeFromCacheFastAsync(ComposerNode node, ComposerNodeReferences refs, CancellationToken cancellation = default)
        {
            int loaded = 0;
            // A second pass only happens when online cache checking is enabled and some cacheable
            // versions missed the local cache. The pass after the online check reads the local
            // cache again.
            const int cached_results = 2; // we try twice - first the local cache, then the local cache again for the items checked in the online cache

            for (int attempt = 0; attempt < cached_results; attempt++)
            {
                int n = 0;
                var canBeOnlineCached = new List<ComposerPackageProject>();

                var time = DateTime.UtcNow;
                var packages = refs.SourcePackages;
                // The non-short-circuit & evaluates every condition, and the loop stops once this
                // object or the node is disposed.
                for (int i = 0; i < packages.Count & !_disposed & !node.IsDisposed; i++)
                {
                    var package = packages[i];

                    // try to read from cache:
                    // NOTE: doesn't wait for online cache nor checks dirty files
                    if (package.TryGetComposerPackageFromCache(LibraryNodesProvider.Instance))
                    {
                        n++;
                        loaded++;
                    }
                    else if (package.IsCacheableVersion)
                    {
                        // try the online cache in the second step:
                        canBeOnlineCached.Add(package);
                    }
                }

                // just a message, not necessary:
                if (n > 0 && !node.IsDisposed)
                {
                    _project.LogMessage($"Loaded {n} package(s) from cache in {DateTime.UtcNow - time}.");
                }

                // The loop stops after the last attempt, or when online lookup is disabled, there
                // is nothing to look up, or the node is gone.
                if (attempt + 1 >= cached_results
                    || ComposerReferencesSetup.EnableOnlineCache == false
                    || canBeOnlineCached.Count == 0
                    || node.IsDisposed)
                {
                    break;
                }

                // NOTE: this happens only once, in the worst case
                const string contentTypeName = "packages";
                var checkpackages = canBeOnlineCached.SelectToArray(x => x.AsStubId());

                // check the packages in the online cache:
                IList<StubId> results = await LibraryNodesProvider.CacheWebApi.CheckAsync(contentTypeName, checkpackages, cancellation);
                // A non-null result ends the loop without the second local attempt. Only a null
                // result leads to the re-read.
                if (results != null)
                {
                    // found:
                    break;
                }
            }

            //
            return loaded;
        }

        private async Task<bool> BackgroundInitializeAsync(ComposerNode node, ComposerNodeReferences refs)
        {
            var starttime = DateTime.UtcNow;

            _project.LogMessage($"Processing packages in {node.InstalledJsonPath} ...");

            var packages = refs.SourcePackages;
            // ToDictionary throws on a duplicate package name, compared case-insensitively. That
            // exception goes to the worker's catch, and no package is parsed.
            var packagesByName = packages.ToDictionary(p => p.PackageName, StringComparer.InvariantCultureIgnoreCase);

            // initialize packages:
            bool allcached = true;

            for (int i = 0; i < packages.Count & !_disposed & !node.IsDisposed; i++)
            {
                var package = packages[i];

                // backreference:
                try
                {
                    // Each package receives the name map so it can resolve its dependencies among
                    // sibling packages.
                    await package.ReadFilesAsync(LibraryNodesProvider.Instance, packagesByName);
                }
                catch (IOException ex)
                {
                    _project.LogMessage($"Note, while reading composer packages, the following error occured: {ex.Message}");
                }
                catch (Exception ex)
                {
                    _project.LogError(ex.Message);
                }

                // Any package not yet cached makes the caller enter the wait-and-cache phase.
                allcached &= package.IsCached;
            }

            // final update
            if (!node.IsDisposed && !_disposed)
            {
                FireChanged();

                _project.LogMessage($"Processing done in {DateTime.UtcNow - starttime}.");
            }
            else
            {
                _project.LogMessage($"Processing cancelled.");
            }

            // wait if not all were cached:
            return allcached == false;
        }

        /// <summary>
        /// Wait until something changes, try to cache results.
        /// </summary>
        void WaitForChangesAndCache(ComposerNode node, ComposerNodeReferences refs)
        {
            // NOTE: we are in the background worker thread

            // wait and repolish dirty files
            var packages = refs.SourcePackages;
            // Repeats every 5 s, after each cooldown, until a pass finds nothing dirty or recently
            // read.
            while (CooldownAndReady(node))
            {
                // find packages with dirty files
                bool dirty = false;
                for (int i = 0; i < packages.Count & !_disposed & !node.IsDisposed; i++)
                {
                    var package = packages[i];

                    // cooldown if files were just read:
                    if (!package.IsCached)
                    {
                        // A package counts as settled only if it has no dirty files and its last
                        // read is more than FileChangeCoolDownTime ago. With the default of one
                        // minute, a read at 10:00 keeps it dirty until 10:01.
                        if (!package.UpdateDirtyFiles() && !(package.LastReadFileTime + ComposerReferencesSetup.FileChangeCoolDownTime > DateTime.UtcNow))
                        {
                            // not dirty and cooled down
                            continue;
                        }

                        // still something dirty
                        dirty = true;
                    }
                }

                //
                if (!dirty)
                {
                    break;
                }

                //
                Thread.Sleep(TimeSpan.FromSeconds(5));
            }

            // CONSIDER: we may want to update references locally once all the packages have been cached,
            // or do the cache later (so it does not affect IDE teritories).
            // But we want to cache merged tables at least once the initialize has been done because it took significant time

            for (int i = 0; i < packages.Count & !_disposed & !node.IsDisposed; i++)
            {
                var package = packages[i];
                // The node is checked again after serialization, so results of a removed node are
                // not written to the cache.
                if (package.TrySerializeAstToContentModel() && !node.IsDisposed && package.HasModel(out var content))
                {
                    _project.LogMessage($"Storing package {package.PackageName}@{package.PackageVersion} cache ...");

                    //
                    LibraryNodesProvider.Instance.TryCacheStub(package.PackageName, package.PackageVersion, content);
                }
            }
        }

        /// <summary>
        /// The optional cache is only passed through. The returned array has one entry per package
        /// that passes the filters.
        /// </summary>
        private ComposerPackageProject[] CreatePackages(ComposerNode node, Dictionary<string, ComposerPackageProject> cache = null)
        {
            //
            var list = new List<ComposerPackageProject>(64);
            CreatePackages(list, node, cache);
            return list.ToArray();
        }

        /// <summary>
        /// Packages are appended to result, and only the number added by this call is returned.
        /// </summary>
        private int CreatePackages(List<ComposerPackageProject> result, ComposerNode node, Dictionary<string, ComposerPackageProject> cache = null)
        {
            var numOfCreated = result.Count;

            //
            if (node != null && node.InstalledModel != null)
            {
                // Runtime and dev packages are combined into one sequence. ConcatSafe starting
                // from an empty array tolerates either list being null.
                var packages = EmptyArray<PackageModel>.Instance.ConcatSafe(node.InstalledModel.Packages).ConcatSafe(node.InstalledModel.PackagesDev);
                if (packages != null)
                {
                    //
                    foreach (var package in packages)
                    {
                        if (!string.IsNullOrWhiteSpace(package.Name))
                        {
                            // initialize Stub:
                            var installPath = ComposerPackageProject.ResolveFullPackagePath(node, package);

                            // A name without '/' gives an empty vendor, and idx + 1 = 0 takes the
                            // whole name. For example, "acme/log" gives vendor "acme" and name
                            // "log".
                            var idx = package.Name.IndexOf('/');
                            var packageVendor = idx >= 0 ? package.Name.AsSpan(0, idx) : ReadOnlySpan<char>.Empty;
                            var packageName = package.Name.AsSpan(idx + 1);

                            //
                            if (ComposerNodesCollection.IsPackageWorthHandling(installPath, packageVendor, packageName) &&
                                !ComposerNodesCollection.IsPackageIgnored(packageVendor, packageName) &&
                                ComposerNodesCollection.IsInstallPathIgnored(_project, node.VendorPath.AsSpan(), installPath.AsSpan()))
                            {
                                result.Add(new ComposerPackageProject(_project, node, package, LibraryNodesProvider.Instance));
                            }
                        }
                    }
                }
            }

            // total number of created packages
            return result.Count - numOfCreated;
        }

        #region ComposerNodeReferences

        /// <summary>
        /// Holds one node's packages. A package moves from SourcePackages into MergedPackages once
        /// it has a serializable model.
        /// </summary>
        class ComposerNodeReferences : IDisposable
        {
            public ComposerNodeReferences(ComposerPackageProject[] sourcepackages)
            {
                this.SourcePackages = sourcepackages ?? EmptyArray<ComposerPackageProject>.Instance;
                this.MergedPackages = null;
            }

            public IEnumerable<IReference> AllNodes
            {
                get
                {
                    IEnumerable<IReference> result = SourcePackages;
                    if (MergedPackages != null)
                    {
                        result = result.ConcatSafe(new IReference[] { MergedPackages });
                    }

                    //
                    return result ?? EmptyArray<IReference>.Instance;
                }
            }

            /// <summary>
            /// If any package is watching for file change.
            /// </summary>
            public IReadOnlyList<ComposerPackageProject> SourcePackages { get; private set; }

            /// <summary>
            /// An empty entry needs no background worker.
            /// </summary>
            public bool IsEmpty => MergedPackages == null && SourcePackages.Count == 0;

            /// <summary>
            /// A single LibraryNode containing all the library tables merged from all the packages.
            /// No file change watching, they are constant and cached.
            /// </summary>
            public LibraryNode MergedPackages { get; private set; }

            public void OnVendorFileChanged(object sender, VendorFileChangeEventArgs e)
            {
                var packages = SourcePackages;
                for (int i = 0; i < packages.Count; i++)
                {
                    // Only the first package whose directory contains the changed path is
                    // notified.
                    if (PathUtils.IsSubPath(packages[i].ProjectDir.AsSpan(), e.PathOrUri.AsSpan(), out _, StringComparison.InvariantCultureIgnoreCase))
                    {
                        packages[i].OnFileChanged(e.PathOrUri);
                        break;
                    }
                }
            }

            /// <summary>
            /// Disposes and merges every package that has a model, and keeps the rest as source
            /// packages. Returns the number of merged packages. With none merged, nothing is
            /// changed.
            /// </summary>
            public int Merge(string name, string path, Renvilia.PHP.Nodes.INodesCollection tables)
            {
                var packages = SourcePackages;
                List<ComposerPackageProject> remains = new List<ComposerPackageProject>(); // packages not to merge
                List<Renvilia.PHP.Manual.Model.Content> content = new List<Renvilia.PHP.Manual.Model.Content>();

                for (int i = 0; i < packages.Count; i++)
                {
                    var package = packages[i];
                    if (package.HasModel(out var pmodel))
                    {
                        package.Dispose(); // only serializable model left

                        //
                        var relativeToPath = path;
                        // Model URIs are prefixed with the package folder relative to path. A
                        // package at the root itself has an empty relative path and is left
                        // unprefixed.
                        if (PathUtils.IsSubPath(relativeToPath.AsSpan(), package.ProjectDir.AsSpan(), out var rel, StringComparison.InvariantCultureIgnoreCase) && rel.Length > 0)
                        {
                            pmodel.PrefixModelUri(rel.ToString()); // {{COMPOSERPATH}}/vendor/folder/xxx.php
                        }

                        //
                        content.Add(pmodel);
                    }
                    else
                    {
                        // package remains!
                        remains.Add(package);
                    }
                }

                if (content.Count > 0)
                {
                    // Replaces any earlier merged node, so the content of an earlier merge is not
                    // carried over.
                    MergedPackages = LibraryNodesProvider.Instance.Merge(content, name, path, tables);
                    SourcePackages = (remains.Count != 0) ? remains.ToArray() : EmptyArray<ComposerPackageProject>.Instance;
                }

                return content.Count;
            }

            /// <summary>
            /// MergedPackages is not cleared here. One package's dispose failure does not stop the
            /// others from being disposed.
            /// </summary>
            public void Dispose()
            {
                var packages = this.SourcePackages;
                for (int i = 0; i < packages.Count; i++)
                {
                    try
                    {
                        packages[i].Dispose();
                    }
                    catch { }
                }

                this.SourcePackages = EmptyArray<ComposerPackageProject>.Instance;
            }
        }

        #endregion

        //

        /// <summary>
        /// Gets references from composer rule engines.
        /// </summary>
        public IEnumerable<IReference> References => _packages.SelectMany(pair => pair.Value.AllNodes);

        /// <summary>
        /// Event fired when references are changed by package changes done in <see cref="ComposerNode"/>.
        /// </summary>
        public event EventHandler<Renvilia.PHP.Nodes.Providers.RefrencesChangedEventArgs> ReferencesChanged;

        #region IDisposable

        /// <summary>
        /// The flag is set first, so workers and cooldown loops stop and FireChanged stops raising.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;

            ReferencesChanged = null;

            if (_nodes != null)
            {
                _nodes.OnComposerNodeChanged -= OnComposerNodeChanged;
                _nodes.OnVendorFileChanged -= OnVendorFileChanged;
            }

            foreach (var package in _packages)
            {
                package.Value.Dispose();
            }

            _packages.Clear();
        }

        #endregion
    }
}
