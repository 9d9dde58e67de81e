/*
 * Keeps the set of source files of one PHP project, keyed by path, and serves symbol lookups,
 * summaries, references and framework sessions on top of that set. Files enter through UpdateNode
 * and leave through RemoveNode, RemoveNodesWithinDirectory or Clear; each change bumps a shared
 * version counter that Files and Version compare against, and most changes fire
 * NodeUpdated/FileUpdated or NodeRemoved/FileRemoved. Symbol queries go to a ProjectTables
 * instance, while a ProjectAnalysis instance raises SourceFileAnalysed, which is fanned out to
 * framework sessions. Framework and reference providers are resolved lazily on first access, and
 * their change events invalidate the cached lists so the next access rebuilds them. Dispose sets
 * the disposed flag, which stops further lazy resolution, then unhooks and disposes providers,
 * sessions, tables and analysis and deletes generated temporary files.
 */
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.Environments;
using System.Diagnostics;
using PHP.VisualStudio.Language.Nodes.Manual;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Builtin;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Dynamic;
using System.Collections.ObjectModel;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using System.Collections.Specialized;
using System.Threading;
using Renvilia.Utils;
using Renvilia.Utils.EditorConfig;
using PHP.VisualStudio.Language.Nodes.Resources;
using System.IO;
using System.Xml.Serialization;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Abstract base: derived classes supply ProjectName and ProjectDir and can override virtual
    /// hooks such as ResolveFrameworks, ResolveReferences, CreateFrameworkSession, IsOpenedInEditor
    /// and CheckIfUpdateCompleted to connect the container to a host.
    /// </summary>
    [DebuggerDisplay("Project: {ProjectName}")]
    public abstract class ProjectContainer : IProjectContainer, IProject, IProjectFolder, INodesCollection, ITables, IReference, ICommonProjectContainer, IDynamicTables, ISummaryTables, Renvilia.PHP.Syntax.IPropertyCollection, ITypeInheritanceGraph, IProjectAnalysisDriver, IDisposable
    {
        /// <summary>
        /// Static, so one set of resolver objects is shared by all projects; each project asks
        /// every resolver once, through ResolveBuiltinFrameworks, for its own framework provider.
        /// </summary>
        private static readonly IPhpFrameworkResolver[] _builtinFrameworkResolvers = new IPhpFrameworkResolver[]
        {
            new PhpStormMetaFrameworkResolver(),
            new OxidFrameworkResolver(),
            new AliasesFrameworkResolver(),
            new PhpUnitFrameworkResolver()
        };

        /// <summary>
        /// Per-project symbol tables created in the constructor with this container as owner; the
        /// class, function, constant, global variable, dynamic property and inheritance lookups
        /// below forward to it.
        /// </summary>
        private readonly ProjectTables _tables;

        /// <summary>
        /// Array snapshot of the values of _nodesDict, returned by Files; it is recopied only when
        /// _nodes_version lags behind _nodesDict_version.
        /// </summary>
        private IFileInfo[] _nodes = ArrayUtils<IFileInfo>.Empty;
        /// <summary>
        /// Path-to-file map using FilePathComparer, which is case-insensitive by default; Clear
        /// replaces the whole instance rather than emptying it.
        /// </summary>
        private LockedDictionary<string, IFileInfo> _nodesDict;
        /// <summary>
        /// Change counter incremented atomically through IncreaseVersion whenever files are added,
        /// removed or cleared; also exposed as Version.
        /// </summary>
        private int _nodesDict_version;
        /// <summary>
        /// Value of _nodesDict_version at the moment _nodes was last copied; equal values mean the
        /// snapshot is current.
        /// </summary>
        private int _nodes_version;

        /// <summary>
        /// Analysis driver; its SourceFileAnalysed event is subscribed in the constructor and
        /// unsubscribed in Dispose.
        /// </summary>
        private readonly ProjectAnalysis _analysis;

        #region IPropertyCollection

        /// <summary>
        /// Backing store for the explicit IPropertyCollection members below, each of which forwards
        /// its arguments and result to this field.
        /// </summary>
        PropertyCollection _properties;

        object Renvilia.PHP.Syntax.IPropertyCollection.this[object key]
        {
            get { return _properties[key]; }
            set { _properties[key] = value; }
        }

        void Renvilia.PHP.Syntax.IPropertyCollection.SetProperty(object key, object value)
        {
            _properties.SetProperty(key, value);
        }

        void Renvilia.PHP.Syntax.IPropertyCollection.SetProperty<T>(T value)
        {
            _properties.SetProperty(value);
        }

        object Renvilia.PHP.Syntax.IPropertyCollection.GetProperty(object key)
        {
            return _properties.GetProperty(key);
        }

        T Renvilia.PHP.Syntax.IPropertyCollection.GetProperty<T>()
        {
            return _properties.GetProperty<T>();
        }

        bool Renvilia.PHP.Syntax.IPropertyCollection.TryGetProperty(object key, out object value)
        {
            return _properties.TryGetProperty(key, out value);
        }

        bool Renvilia.PHP.Syntax.IPropertyCollection.TryGetProperty<T>(out T value)
        {
            return _properties.TryGetProperty(out value);
        }

        bool Renvilia.PHP.Syntax.IPropertyCollection.RemoveProperty(object key)
        {
            return _properties.RemoveProperty(key);
        }

        bool Renvilia.PHP.Syntax.IPropertyCollection.RemoveProperty<T>()
        {
            return _properties.RemoveProperty<T>();
        }

        void Renvilia.PHP.Syntax.IPropertyCollection.ClearProperties()
        {
            _properties.ClearProperties();
        }

        #endregion

        #region Environment

        IPhpEnvironment _environment;

        /// <summary>
        /// The setter raises EnvironmentChanged with both the old and the new value, but only when
        /// the reference changes; assigning the current environment again raises nothing.
        /// </summary>
        public virtual IPhpEnvironment Environment
        {
            get { return _environment; }
            set
            {
                var oldEnvironment = this._environment;
                if (oldEnvironment != value)
                {
                    this._environment = value;
                    RaiseEvent(EnvironmentChanged, new EnvironmentChangedEventArgs(oldEnvironment, value));
                }
            }
        }

        #endregion

        #region Frameworks

        /// <summary>
        /// Current framework list; its CollectionChanged event is routed to
        /// Frameworks_CollectionChanged, which creates sessions for added frameworks and disposes
        /// sessions of removed ones.
        /// </summary>
        private readonly ObservableCollection<IPhpFramework> _frameworks = new ObservableCollection<IPhpFramework>();
        /// <summary>
        /// Replaced as a whole copy instead of being modified in place, so readers such as
        /// GetFrameworkSession and Analysis_SourceFileAnalysed that grab the reference iterate a
        /// dictionary nobody else changes.
        /// </summary>
        private Dictionary<IPhpFramework, IPhpFrameworkProjectSession> _frameworkSessions = new Dictionary<IPhpFramework, IPhpFrameworkProjectSession>();

        public ObservableCollection<IPhpFramework> Frameworks
        {
            get
            {
                // Refreshes before returning, so provider changes since the last access are
                // applied first.
                UpdateFrameworks();
                return _frameworks;
            }
        }

        /// <summary>
        /// Double-checked: the flag is read outside the lock for the cheap path and again inside
        /// it, so concurrent callers rebuild the list once. After disposal the list is not rebuilt.
        /// </summary>
        protected void UpdateFrameworks()
        {
            if (_frameworksValid == false)
            {
                lock (_frameworks)
                {
                    if (_frameworksValid == false && _disposed == false)
                    {
                        // Flattens the frameworks of all providers in provider order, skipping
                        // null entries.
                        var newFrameworks = FrameworkProviders.SelectMany(provider => provider.Frameworks.WhereNotNull()).ToList();
                        // Changes made here to the observable collection raise CollectionChanged
                        // synchronously, so session creation and disposal happen inside this lock.
                        _frameworks.UpdateList(newFrameworks);

                        // Set only after the list has been updated, so a caller passing the outer
                        // check never sees a half-built list marked valid.
                        _frameworksValid = true;
                    }
                }
            }
        }

        /// <summary>
        /// Yields one result per built-in resolver; null results are filtered out later in
        /// FrameworkProviders.
        /// </summary>
        protected IEnumerable<IProjectFrameworks> ResolveBuiltinFrameworks() => _builtinFrameworkResolvers.Select(p => p.ResolveFrameworks((IProject)this));

        /// <summary>
        /// Override to add host-specific providers; the base version returns only the built-in
        /// ones.
        /// </summary>
        protected virtual IEnumerable<IProjectFrameworks> ResolveFrameworks() => ResolveBuiltinFrameworks();

        /// <summary>
        /// Null until FrameworkProviders first resolves it, and again after
        /// DisposeFrameworkProviders.
        /// </summary>
        private IProjectFrameworks[] _frameworkProviders;
        /// <summary>
        /// False at construction so the first Frameworks access builds the list;
        /// OnFrameworksChanged resets it to force a rebuild.
        /// </summary>
        protected bool _frameworksValid;

        private IEnumerable<IProjectFrameworks> FrameworkProviders
        {
            get
            {
                var providers = _frameworkProviders;

                // Resolves once and caches; after disposal an unresolved field stays null, so
                // callers must accept a null result.
                if (providers == null && _disposed == false)
                {
                    _frameworkProviders = providers = ResolveFrameworks().WhereNotNull().ToArray();
                    // Subscribing here is what lets a provider's change mark the framework list
                    // stale.
                    providers.ForEach(r => r.FrameworksChanged += OnFrameworksChanged);
                }

                return providers;
            }
        }

        /// <summary>
        /// Clears the field before unsubscribing and disposing, so a later FrameworkProviders
        /// access does not return providers that are being torn down.
        /// </summary>
        private void DisposeFrameworkProviders()
        {
            var providers = _frameworkProviders;
            if (providers != null)
            {
                _frameworkProviders = null;
                providers.ForEach(r => r.FrameworksChanged -= OnFrameworksChanged);
                providers.OfType<IDisposable>().ForEach(r => r.Dispose());
            }
        }

        /// <summary>
        /// Only marks the list stale; the rebuild happens lazily on the next Frameworks or
        /// GetFrameworkSession access.
        /// </summary>
        protected virtual void OnFrameworksChanged(object sender, FrameworksChangedEventArgs e)
        {
            _frameworksValid = false;
        }

        private void Frameworks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A move changes only positions, not membership, so existing sessions stay as they
            // are.
            if (e.Action == NotifyCollectionChangedAction.Move)
                return;

            // Works on a copy that is published at the end, keeping concurrent readers on the old
            // dictionary until then.
            Dictionary<IPhpFramework, IPhpFrameworkProjectSession> newSessions = new Dictionary<IPhpFramework, IPhpFrameworkProjectSession>(_frameworkSessions);

            if (e.OldItems != null)
            {
                // Removed frameworks lose their session, which is disposed; frameworks that never
                // had a stored session are skipped.
                foreach (IPhpFramework framework in e.OldItems)
                {
                    IPhpFrameworkProjectSession session;
                    if (newSessions.TryGetValue(framework, out session))
                    {
                        newSessions.Remove(framework);
                        session.Dispose();
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (IPhpFramework framework in e.NewItems)
                {
                    // The base CreateFrameworkSession returns null, so without an override no
                    // session is created or stored.
                    var newSession = CreateFrameworkSession(framework);
                    if (newSession != null)
                    {
                        // IsEmpty is read after HookProject, so a session that is still empty once
                        // the framework has hooked the project is not stored.
                        framework.HookProject(newSession);

                        if (newSession.IsEmpty == false)
                        {
                            newSessions[framework] = newSession;
                        }
                    }
                }
            }

            // Single reference assignment publishes all additions and removals at once.
            _frameworkSessions = newSessions;
        }

        /// <summary>
        /// Hook for derived projects; returning null means the framework gets no session in this
        /// project.
        /// </summary>
        protected virtual IPhpFrameworkProjectSession CreateFrameworkSession(IPhpFramework framework) => null;

        #endregion

        /// <summary>
        /// Access to project settings items stored in project file.
        /// </summary>
        public IProjectSettingsStorage Settings { get; protected set; }

        #region IProject members

        public event EventHandler<FileUpdatedEventArgs> FileUpdated;

        public event EventHandler<FileRemovedEventArgs> FileRemoved;

        public event EventHandler<EnvironmentChangedEventArgs> EnvironmentChanged;

        public event EventHandler ReferencesChanged;

        /// <summary>
        /// Raised through RaiseUpdateCompleted; referenced projects' UpdateCompleted events reach
        /// CheckIfUpdateCompleted via Reference_UpdateCompleted.
        /// </summary>
        public event EventHandler UpdateCompleted;

        /// <summary>
        /// Raised at the very start of Dispose, so handlers still see the project with its files
        /// and tables intact.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Serves only IConventionProvider, which may itself be null when ProjectDir is missing;
        /// any other T yields default, null for reference types.
        /// </summary>
        public virtual T GetService<T>()
        {
            if (typeof(T) == typeof(IConventionProvider))
            {
                return (T)ConventionProvider;
            }
            else
            {
                return default(T);
            }
        }

        public IProjectAnalysis Analysis => _analysis;

        /// <summary>
        /// List of enabled language syntax features.
        /// </summary>
        public virtual LanguageFeatures LanguageFeatures => LanguageFeatures.Php82Set | LanguageFeatures.ShortOpenTags;

        /// <summary>
        /// Indicates whether project is still populated with nodes.
        /// </summary>
        public virtual bool IsLoadPending => false;

        /// <summary>
        /// Indicates that project, or its folder, is readonly and cannot be modified.
        /// </summary>
        public virtual bool IsReadonly => false;

        /// <summary>
        /// Returns the analysis driver's tables, not the _tables field used by the explicit ITables
        /// members.
        /// </summary>
        public INodesCollection Tables => _analysis.Tables;

        /// <summary>
        /// Example: with sessions stored for framework A, which is a TPhpFramework, and framework
        /// B, which is not, the result is a list holding A's session; with no match or no sessions
        /// the shared empty array is returned. UpdateFrameworks runs first so pending provider
        /// changes are applied.
        /// </summary>
        public IEnumerable<IPhpFrameworkProjectSession> GetFrameworkSession<TPhpFramework>() where TPhpFramework : IPhpFramework
        {
            this.UpdateFrameworks();

            var sessions = _frameworkSessions;
            if (sessions.Count != 0)
            {
                List<IPhpFrameworkProjectSession> result = null;

                foreach (var pair in sessions)
                {
                    if (pair.Key is TPhpFramework)
                    {
                        if (result == null)
                        {
                            // Allocated lazily so the common case with no matching session
                            // allocates nothing.
                            result = new List<IPhpFrameworkProjectSession>(1);
                        }

                        result.Add(pair.Value);
                    }
                }

                if (result != null)
                {
                    return result;
                }
            }

            return ArrayUtils<IPhpFrameworkProjectSession>.Empty;
        }

        public virtual IPharProject GetPharFile(string pharFilePath) => null;

        /// <summary>
        /// While the project is still loading, PHP errors are suppressed; afterwards the default
        /// flags apply.
        /// </summary>
        public virtual ErrorAnalysisSettings.Flags WarningFlags => IsLoadPending ? ErrorAnalysisSettings.Flags.NoPhpErrors : ErrorAnalysisSettings.Flags.Default;

        public virtual void UpdateAnalysisErrors(IFileInfo node, CommonError[] erritems) { }

        /// <summary>
        /// The base implementations queue nothing; they only push the idle cooldown three seconds
        /// ahead. Example: calling EnqueueNode at time t makes IsUserIdle false until t plus three
        /// seconds.
        /// </summary>
        public virtual void EnqueueNode(IFileInfo file) => _cooldown = DateTime.UtcNow.AddSeconds(3);

        public virtual void EnqueueNodes(IEnumerable<IFileInfo> files, bool isreanalysis) => _cooldown = DateTime.UtcNow.AddSeconds(3);

        public virtual bool IsUserIdle => DateTime.UtcNow >= _cooldown;

        /// <summary>
        /// Starts at construction time, so a fresh project reports the user as idle immediately.
        /// </summary>
        private DateTime _cooldown = DateTime.UtcNow;


        public virtual void UpdateErrors(Renvilia.PHP.Syntax.SourceUnit unit, CommonError[] errors) { }

        protected void RaiseUpdateCompleted() => RaiseEvent(this.UpdateCompleted);

        #endregion

        #region Disposable

        public bool IsDisposed => _disposed;

        #endregion

        /// <summary>
        /// The file map and tables are created before the analysis driver, and the event
        /// subscriptions are made last, once the instances they target exist.
        /// </summary>
        protected ProjectContainer()
        {
            _nodesDict = new LockedDictionary<string, IFileInfo>(FilePathComparer);
            _tables = new ProjectTables(this);

            _analysis = new ProjectAnalysis(this);
            _analysis.SourceFileAnalysed += Analysis_SourceFileAnalysed;

            _frameworks.CollectionChanged += Frameworks_CollectionChanged;
        }

        /// <summary>
        /// The event's delegate value is passed in as an argument, so an unsubscribe happening
        /// during the call cannot turn it null between the check and the invoke.
        /// </summary>
        protected virtual void RaiseEvent(EventHandler handlers)
        {
            handlers?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseEvent<TArgs>(EventHandler<TArgs> handlers, TArgs args) where TArgs : EventArgs
        {
            handlers?.Invoke(this, args);
        }

        /// <summary>
        /// The base treats no file as open; the answer decides whether UpdateNode adds
        /// ChangedInEditor.
        /// </summary>
        protected virtual bool IsOpenedInEditor(IFileInfo node)
        {
            return false;
        }

        /// <summary>
        /// Read in the constructor and in Clear; because the constructor calls it, an override must
        /// not depend on state set by the derived constructor.
        /// </summary>
        protected virtual IEqualityComparer<string> FilePathComparer => StringComparer.InvariantCultureIgnoreCase;

        /// <summary>
        /// Gets IFileInfo for specified file.
        /// Gets <B>null</B> if the file was not found.
        /// </summary>
        public IFileInfo GetNode(string filename)
        {
            // A null name returns null rather than being passed to the dictionary lookup.
            if (filename == null)
                return null;

            IFileInfo node;
            _nodesDict.TryGetValue(filename, out node);
            return node;
        }

        /// <summary>
        /// Whether given file is in the project.
        /// </summary>
        public bool Contains(string filename) => GetNode(filename) != null;

        /// <summary>
        /// Updates node in the project.
        /// </summary>
        /// <param name="node">Node with new or changed source code.</param>
        /// <param name="code">Text of the source code to update.</param>
        /// <param name="flags"/>
        public virtual void UpdateNode(IFileInfo node, string code, ContainerUpdateFlags flags)
        {
            // Both the node and its code are required; a missing value throws before the map is
            // touched.
            node.ThrowIfNull();
            code.ThrowIfNull();

            // The result is treated as true when the path was not in the map before, so it marks a
            // new file.
            bool added = _nodesDict.SetValue(node.FileName, node);
            // The version is bumped for any new file and for an existing file unless
            // ContainsErrors is set. Example: re-updating a known file with ContainsErrors leaves
            // Version unchanged, so Files is not recopied.
            if ((flags & ContainerUpdateFlags.ContainsErrors) == 0 || added)
            {
                IncreaseVersion();
            }
            // Exactly one of NewFile or ExistingFile is added, based on whether the path was new.
            flags |= added ? ContainerUpdateFlags.NewFile : ContainerUpdateFlags.ExistingFile;

            if (IsOpenedInEditor(node))
            {
                flags |= ContainerUpdateFlags.ChangedInEditor;
            }

            // Events fire after the map is updated, so handlers calling GetNode already see this
            // node.
            FireNodeUpdated(node, code, flags);

            this.CheckIfUpdateCompleted();
        }

        /// <summary>
        /// Empty hook called after every update and removal; derived projects can use it to detect
        /// that all pending work is done.
        /// </summary>
        protected virtual void CheckIfUpdateCompleted()
        {
        }

        public virtual bool RemoveNode(string filename)
        {
            // A null name or an unknown path returns false and fires no event and no version
            // change.
            bool removed = filename != null && this._nodesDict.Remove(filename);

            if (removed)
            {
                this.IncreaseVersion();

                FireNodeRemoved(filename);

                CheckIfUpdateCompleted();
            }

            return removed;
        }

        /// <summary>
        /// Removes all nodes which are in specified directory or its subdirectories.
        /// </summary>
        public void RemoveNodesWithinDirectory(string path)
        {
            // Null or empty paths throw, since a prefix match on an empty path would select every
            // file.
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("path");

            // The separator appended below makes the prefix match whole directory names: a path
            // ending in lib becomes lib plus separator, so a sibling directory named library is
            // not matched.
            List<string> removed;

            // ensure directory ends with backslash
            if (path[path.Length - 1] != Path.DirectorySeparatorChar)
                path = path + Path.DirectorySeparatorChar.ToString();

            removed = new List<string>();

            // copy node names to avoid locking for long
            this._nodesDict.EnterLock();
            // The map lock is held for the scan and the removals, which operate on the inner
            // dictionary directly; the match always uses InvariantCultureIgnoreCase regardless of
            // FilePathComparer.
            try
            {
                foreach (var fname in this._nodesDict.Dictionary.Keys)
                {
                    if (fname.StartsWith(path, StringComparison.InvariantCultureIgnoreCase))
                        removed.Add(fname);
                }

                if (removed.Count != 0)
                {
                    // One version increment covers the whole batch of removals.
                    IncreaseVersion();

                    // remove nodes
                    foreach (var fname in removed)
                        this._nodesDict.Dictionary.Remove(fname);
                }
                else
                {
                    // Null signals that nothing was removed, so no removal events fire.
                    removed = null;
                }
            }
            finally
            {
                this._nodesDict.ExitLock();
            }

            // fire event outside lock
            if (removed != null)
            {
                // Events are fired after the lock is released, so handlers can query the map
                // without blocking on it.
                foreach (var fname in removed)
                    FireNodeRemoved(fname);
            }
        }

        public int FilesCount => _nodesDict.Count;

        /// <summary>
        /// Resets the project to its initial state (empty).
        /// </summary>
        public void Clear()
        {
            // A fresh dictionary replaces the old one and no FileRemoved events are fired for the
            // dropped files.
            _nodesDict = new LockedDictionary<string, IFileInfo>(FilePathComparer);
            IncreaseVersion();
            _nodes = ArrayUtils<IFileInfo>.Empty;
            // Marking the empty snapshot as current stops Files from recopying the new, empty map.
            _nodes_version = _nodesDict_version;
        }

        public IFileInfo[] Files
        {
            get
            {
                // locked dictionary cached as unlocked array
                if (_nodes_version != _nodesDict_version)
                {
                    // Double-checked: only one caller recopies the snapshot, others waiting on the
                    // lock then find the versions equal.
                    lock (this._nodes)
                    {
                        if (_nodes_version != _nodesDict_version)
                        {
                            // Refills the snapshot from the map, then records the version it
                            // corresponds to.
                            _nodesDict.CopyValuesTo(ref _nodes);
                            _nodes_version = _nodesDict_version;
                        }
                    }
                }
                return _nodes;
            }
        }

        #region NodeRemoved, NodeUpdated

        /// <summary>
        /// Plain delegate events fired before the EventHandler-based FileRemoved and FileUpdated.
        /// </summary>
        public event Action<string> NodeRemoved;
        public event Action<IFileInfo, string, ContainerUpdateFlags> NodeUpdated;

        private void FireNodeUpdated(IFileInfo node, string code, ContainerUpdateFlags type)
        {
            NodeUpdated?.Invoke(node, code, type);

            RaiseEvent(FileUpdated, new FileUpdatedEventArgs(node, code));
        }

        private void FireNodeRemoved(string filename)
        {
            NodeRemoved?.Invoke(filename);

            RaiseEvent(FileRemoved, new FileRemovedEventArgs(filename));
        }

        #endregion

        /// <summary>
        /// Also subscribed to referenced projects' analyses through HookReferences, so framework
        /// sessions here are told about files analysed there too.
        /// </summary>
        private void Analysis_SourceFileAnalysed(object sender, SourceFileAnalysedEventArgs e)
        {
            var frameworkSessions = this._frameworkSessions;
            if (frameworkSessions != null && frameworkSessions.Count != 0)
            {
                frameworkSessions.Values.ForEach(session => session.OnSourceFileAnalysed(e));
            }
        }

        #region Reference Solution

        /// <summary>
        /// Null means references were not queried yet or were invalidated by OnReferencesChanged.
        /// </summary>
        private IReference[] _references;

        /// <summary>
        /// List of all referenecs of this project (compiled dlls)
        /// </summary>
        public virtual IReference[] References
        {
            get
            {
                EnsureReferences();
                // Never returns null; an unresolved or disposed state yields the shared empty
                // array.
                return _references ?? ArrayUtils<IReference>.Empty;
            }
        }

        /// <summary>
        /// CompareExchange stores only the first result, so only that array gets hooked; a result
        /// computed concurrently by another thread is discarded.
        /// </summary>
        private void EnsureReferences()
        {
            if (this._references == null)
            {
                // Query theese projects references

                if (_disposed == false && Interlocked.CompareExchange(ref this._references, QueryReferences(), null) == null)
                {
                    HookReferences(_references);
                }
            }
        }
        
        /// <summary>
        /// Collects the references of all reference providers first, then adds any framework
        /// provider that is itself an IReference; the extra capacity slot leaves room for one such
        /// addition.
        /// </summary>
        private IReference[] QueryReferences()
        {
            var providers = ReferenceProviders;
            var references = new List<IReference>((providers != null ? providers.Length : 0) + 1);

            if (providers != null)
            {
                for (int i = 0; i < providers.Length; i++)
                {
                    var pr = providers[i].References;
                    if (pr != null)
                        references.AddRange(pr.WhereNotNull());
                }
            }

            // FrameworkProviders can be null after disposal, hence the check before enumerating.
            var projectReferences = FrameworkProviders;
            if (projectReferences != null)
            {
                foreach (var p in FrameworkProviders)
                {
                    if (p is IReference reference)
                    {
                        references.Add(reference);
                    }
                }
            }

            return references.ToArray();
        }

        /// <summary>
        /// A referenced project finishing its update makes this project re-check whether its own
        /// update is complete.
        /// </summary>
        void Reference_UpdateCompleted(object sender, EventArgs args)
        {
            CheckIfUpdateCompleted();
        }

        /// <summary>
        /// Gets an enumeration of project references.
        /// </summary>
        /// <returns>Reference solutions.</returns>
        protected virtual IEnumerable<IProjectReferences> ResolveReferences()
        {
            // By default, projects has no reference.
            return Enumerable.Empty<IProjectReferences>();
        }

        private IProjectReferences[] _referencesProviders;

        /// <summary>
        /// Resolved once; if another thread stores its providers first, the freshly resolved set is
        /// unsubscribed and disposed and the stored set is used.
        /// </summary>
        private IProjectReferences[] ReferenceProviders
        {
            get
            {
                var providers = _referencesProviders;
                if (providers == null && _disposed == false)
                {
                    var resolved = ResolveReferences().WhereNotNull().ToArray();
                    if ((providers = Interlocked.CompareExchange(ref _referencesProviders, resolved, null)) == null)
                    {
                        providers = _referencesProviders;
                        // Only the stored set gets subscribed, so each provider is hooked once.
                        providers.ForEach(r => r.ReferencesChanged += OnReferencesChanged);
                    }
                    else
                    {
                        // another thread leads, dispose resolved and use already stored providers (_referencesProviders)
                        DisposeReferenceProviders(resolved);
                    }
                }
                return providers;
            }
        }

        /// <summary>
        /// Unsubscribes before disposing, so a disposing provider cannot call back into
        /// OnReferencesChanged.
        /// </summary>
        private void DisposeReferenceProviders(IProjectReferences[] providers)
        {
            if (providers != null)
            {
                providers.ForEach(r => r.ReferencesChanged -= OnReferencesChanged);
                providers.OfType<IDisposable>().ForEach(r => r.Dispose());
            }
        }

        /// <summary>
        /// Acts only if references were computed: unhooks them, clears the cache and raises
        /// ReferencesChanged; the next References access re-queries. If they were never queried,
        /// nothing is raised.
        /// </summary>
        void OnReferencesChanged(object sender, RefrencesChangedEventArgs e)
        {
            if (this._references != null)
            {
                this.UnhookReferences(_references);
                this._references = null;
                RaiseEvent(ReferencesChanged);
            }
        }

        /// <summary>
        /// Referenced items that are project containers get their UpdateCompleted and
        /// SourceFileAnalysed events routed into this project.
        /// </summary>
        private void HookReferences(IReference[] refs)
        {
            if (refs != null)
            {
                foreach (IProjectContainer cont in refs.OfType<IProjectContainer>())
                {
                    ((ICommonProjectContainer)cont).UpdateCompleted += Reference_UpdateCompleted;

                    if (cont.Analysis is ProjectAnalysis cont_analysis)
                    {
                        cont_analysis.SourceFileAnalysed += Analysis_SourceFileAnalysed;
                    }
                }
            }
        }

        /// <summary>
        /// Exact mirror of HookReferences; both must handle the same reference array, or handlers
        /// would stay attached.
        /// </summary>
        private void UnhookReferences(IReference[] refs)
        {
            if (refs != null)
            {
                foreach (IProjectContainer cont in refs.OfType<IProjectContainer>())
                {
                    ((ICommonProjectContainer)cont).UpdateCompleted -= Reference_UpdateCompleted;

                    if (cont.Analysis is ProjectAnalysis cont_analysis)
                    {
                        cont_analysis.SourceFileAnalysed -= Analysis_SourceFileAnalysed;
                    }
                }
            }
        }

        #endregion

        #region Version

        /// <summary>
        /// Increases when files in project changes.
        /// </summary>
        public virtual int Version => _nodesDict_version;

        /// <summary>
        /// Atomic so concurrent updates never lose an increment.
        /// </summary>
        void IncreaseVersion() => Interlocked.Increment(ref _nodesDict_version);

        #endregion

        #region Tables

        ITableType ITables.GetClass(QualifiedName qname)
        {
            return _tables.GetClass(qname);
        }

        ITableFunction ITables.GetFunction(QualifiedName qname, CallInfo callInfo)
        {
            return _tables.GetFunction(qname, callInfo);
        }

        ITableConstant ITables.GetConstant(QualifiedName qname)
        {
            return _tables.GetConstant(qname);
        }

        ITableVar ITables.GetGlobalVar(VariableName name)
        {
            return _tables.GetGlobalVar(name);
        }

        /// <summary>
        /// File lookup uses this project's path map rather than the tables.
        /// </summary>
        IFileInfo ITables.GetFile(string fname)
        {
            return this.GetNode(fname);
        }

        #endregion

        #region IDynamicTables

        public void SetDynamicProperty(DynamicPropertyKey property, TypeRefContext ctx, TypeRefMask type)
        {
            _tables.SetDynamicProperty(property, ctx, type);
        }

        public ITableVar GetDynamicProperty(DynamicPropertyKey property)
        {
            return this._tables.GetDynamicProperty(property);
        }

        public IEnumerable<ITableVar> EnumerateDynamicProperties(QualifiedName typeName)
        {
            return this._tables.EnumerateDynamicProperties(typeName);
        }

        #endregion

        #region IDynamicTables

        public void SetGlobalVar(IRoutine routine, TypeRefContext ctx, List<GlobalVarData> globals)
        {
            _tables.SetGlobalVar(routine, ctx, globals);
        }

        #endregion

        #region ITypes

        public IEnumerable<IFunctionNode> Functions => _tables.Functions;

        public IEnumerable<ITypeNode> Types => _tables.Types;

        #endregion

        #region INodesCollection

        public IEnumerable<IConstantNode> Constants => _tables.Constants;

        public IEnumerable<IVariableNode> GlobalVars => _tables.GlobalVars;

        /// <summary>
        /// Superglobals come from the built-in manual nodes, not from project tables.
        /// </summary>
        public IEnumerable<IVariableNode> AutoGlobalVars => ManualNodes.Superglobals;

        public virtual IEnumerable<IKeywordNode> Keywords => ManualNodes.GlobalKeywords;

        public virtual IEnumerable<IKeywordNode> PHPDocKeywords => PhpDocNodes.PHPDocKeywords.Values;

        /// <summary>
        /// Each call returns a new keyword node bound to the given type declaration.
        /// </summary>
        public IKeywordNode GetSelfNode(Renvilia.PHP.Syntax.Ast.TypeDecl type) => new SelfNode(type);
        public IKeywordNode GetParentNode(Renvilia.PHP.Syntax.Ast.TypeDecl type) => new ParentNode(type);
        public IKeywordNode GetStaticNode(Renvilia.PHP.Syntax.Ast.TypeDecl type) => new StaticNode(type);

        IEnumerable<IFunctionNode> INodesCollection.MagicFunctions => ArrayUtils<IFunctionNode>.Empty;

        IEnumerable<IFunctionNode> INodesCollection.MagicMethods => ManualNodes.MagicMethods;

        #endregion

        #region ITypeGraph

        ITableType[] ITypeInheritanceGraph.GetSubTypes(QualifiedName tname)
        {
            return _tables.GetSubTypes(tname);
        }

        ITableType[] ITypeInheritanceGraph.GetTraitUsers(QualifiedName tname)
        {
            return _tables.GetTraitUsers(tname);
        }

        #endregion

        #region ISummaryTables

        /// <summary>
        /// Known superglobals get their manual text; other auto-global names and ordinary variables
        /// fall back to the summary of the table node, or null when none exists. Example: _GET
        /// returns the manual text for that variable.
        /// </summary>
        public string GetGlobalVarSummary(VariableName name)
        {
            if (name.IsAutoGlobal)
            {
                var summary =
                    name == "_COOKIE" ? PhpManual.reserved_variables_cookie :
                    name == "_ENV" ? PhpManual.reserved_variables_env :
                    name == "_FILES" ? PhpManual.reserved_variables_files :
                    name == "_GET" ? PhpManual.reserved_variables_get :
                    name == "GLOBALS" ? PhpManual.reserved_variables_globals :
                    name == "HTTP_RAW_POST_DATA" ? PhpManual.reserved_variables_httprawpostdata :
                    name == "_POST" ? PhpManual.reserved_variables_post :
                    name == "_REQUEST" ? PhpManual.reserved_variables_request :
                    name == "_SERVER" ? PhpManual.reserved_variables_server :
                    name == "_SESSION" ? PhpManual.reserved_variables_session :
                    null;

                if (summary != null)
                {
                    return summary;
                }
            }

            var node = _tables.GetGlobalVar(name) as Renvilia.PHP.Nodes.INode;
            return node == null ? null : node.Summary;
        }

        public string GetThisVarSummary()
        {
            return PhpManual.oop5_variable_this;
        }

        public string GetConstantSummary(QualifiedName name)
        {
            var node = this._tables.GetConstant(name) as IConstantNode;
            return node == null ? null : ((Renvilia.PHP.Nodes.INode)node).Summary;
        }

        /// <summary>
        /// Each supported magic constant maps to its manual text; any other kind returns null.
        /// </summary>
        public string GetPseudoConstantSummary(PseudoConstUse.Types type)
        {
            switch (type)
            {
                case PseudoConstUse.Types.Line:
                    return PhpManual.magic_constant_line;

                case PseudoConstUse.Types.File:
                    return PhpManual.magic_constant_file;

                case PseudoConstUse.Types.Dir:
                    return PhpManual.magic_constant_dir;

                case PseudoConstUse.Types.Function:
                    return PhpManual.magic_constant_function;
                case PseudoConstUse.Types.Class:
                    return PhpManual.magic_constant_class;
                case PseudoConstUse.Types.Method:
                    return PhpManual.magic_constant_method;

                case PseudoConstUse.Types.Namespace:
                    return PhpManual.magic_constant_namespace;
            }
            return null;
        }

        /// <summary>
        /// Keyed by file path, case-insensitively under the current culture; entries not marked
        /// KeepAlive are deleted from disk on Dispose.
        /// </summary>
        public Dictionary<string, CachedPharEntry> GeneratedTempDocuments { get; } = new Dictionary<string, CachedPharEntry>(StringComparer.CurrentCultureIgnoreCase);

        #endregion

        #region IDisposable

        /// <summary>
        /// Whether this instance has been disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Closed is raised first, then providers, references, files, framework sessions, tables,
        /// analysis and the convention provider are released, and generated files are deleted last.
        /// </summary>
        public virtual void Dispose()
        {
            this.RaiseEvent(this.Closed);

            // Set early so the lazy getters stop resolving new providers while teardown runs.
            this._disposed = true;

            DisposeReferenceProviders(_referencesProviders);
            DisposeFrameworkProviders();

            this.UnhookReferences(this._references);

            // Empties the file map without firing removal events.
            this.Clear();

            this._references = null;
            this._referencesProviders = null;

            _analysis.SourceFileAnalysed -= Analysis_SourceFileAnalysed;
            _frameworks.CollectionChanged -= Frameworks_CollectionChanged;
            _frameworks.Clear();
            _frameworkSessions.Values.ForEach(session => session.Dispose());
            _frameworkSessions = new Dictionary<IPhpFramework, IPhpFrameworkProjectSession>();
            _tables.Dispose();
            _analysis.Dispose();

            // The convention provider is disposed only if it was ever created.
            if (_conventionProvider != null)
            {
                ((IDisposable)_conventionProvider).Dispose();
            }

            DeleteGenerated();
        }

        /// <summary>
        /// Deletion failures are swallowed; KeepAlive entries stay on disk, but the map is cleared
        /// in every case.
        /// </summary>
        private void DeleteGenerated()
        {
            foreach (var item in this.GeneratedTempDocuments)
            {
                if (!item.Value.KeepAlive)
                {
                    try
                    {
                        File.Delete(item.Key);
                    }
                    catch
                    {
                    }
                }
            }

            this.GeneratedTempDocuments.Clear();
        }

        #endregion

        #region ConventionProvider

        IConventionProvider _conventionProvider;

        protected IConventionProvider ConventionProvider
        {
            get
            {
                // Created once, and only when ProjectDir names an existing directory; otherwise
                // null is returned and creation is retried on the next access.
                if (_conventionProvider == null && string.IsNullOrEmpty(ProjectDir) == false && Directory.Exists(ProjectDir))
                {
                    var factory = new ConventionProviderFactory();
                    _conventionProvider = factory.CreateConventionProvider(ProjectDir);
                }

                return _conventionProvider;
            }
        }

        #endregion

        #region ICommonProjectContainer

        public abstract string ProjectName { get; }

        public abstract string ProjectDir { get; }

        #endregion
    }
}
