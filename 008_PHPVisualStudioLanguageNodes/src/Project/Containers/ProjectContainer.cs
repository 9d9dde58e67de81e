/*
 * Keeps a project's file nodes in a concurrent dictionary keyed by file path, and bumps a version
 * counter whenever that set or the PHP environment changes. Adds, updates and removals fire the
 * node and file events and then call CheckIfUpdateCompleted, a hook that subclasses can use to
 * raise UpdateCompleted. Symbol lookups, inheritance queries and dynamic properties are forwarded
 * to a ProjectTables instance, and summaries of built-in variables and constants come from manual
 * resources. Framework providers, reference providers, references, the convention provider, the
 * content service and the composer nodes are created on first access, with
 * Interlocked.CompareExchange choosing which of two racing instances is kept. Change events from
 * providers either mark the framework list stale or drop the cached references, so the next access
 * rebuilds them. Dispose raises Closed, then unhooks and disposes these helpers and deletes
 * generated temp files.
 */
using Renvilia.PHP.ControlFlow.Analysis.Dynamic;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.Utils.EditorConfig;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Composer;
using PHP.VisualStudio.Language.Nodes.Composer.References;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Manual;
using PHP.VisualStudio.Language.Nodes.Resources;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace PHP.VisualStudio.Language.Nodes.Project.Containers
{
    /// <summary>
    /// Thread-safe synchronized container of <see cref="IFileInfo"/> /> nodes.
    /// </summary>
    /// <remarks>Default implementation of the <see cref="IProject"/> interface.</remarks>
    [DebuggerDisplay("Project: {" + nameof(ProjectName) + "}")]
    public abstract class ProjectContainer : IProjectContainer, IPropertyCollection, ITypeInheritanceGraph, IProjectAnalysisDriver, IProjectBackgroundWorkerFactory
    {
        #region Fields

        /// <summary>
        /// Keyed by each node's FileName and compared with FilePathComparer, which is
        /// case-insensitive by default. An update replaces the stored node under the same key.
        /// </summary>
        readonly ConcurrentDictionary<string, IFileInfo> _nodesDict;

        /// <summary>
        /// The version number incremented on every change.
        /// </summary>
        int _nodes_version;

        /// <summary>
        /// Symbol tables built over this project. The ITables, ITypeInheritanceGraph,
        /// dynamic-property and summary members forward to it.
        /// </summary>
        readonly ProjectTables _tables;

        /// <summary>
        /// Analysis object exposed through Analysis and Tables. It is disposed together with the
        /// tables in Dispose.
        /// </summary>
        readonly ProjectAnalysis _analysis;

        /// <summary>
        /// Backs every explicit IPropertyCollection member, each of which forwards to it unchanged.
        /// </summary>
        PropertyCollection _properties;

        /// <summary>
        /// Backing field for Environment. Assigning a different instance raises EnvironmentChanged,
        /// which bumps the version through the handler the constructor registers.
        /// </summary>
        IPhpEnvironment? _environment;

        /// <summary>
        /// Current frameworks. Its CollectionChanged handler keeps _frameworkSessions in step with
        /// the items that enter and leave the list.
        /// </summary>
        readonly ObservableCollection<IPhpFramework> _frameworks = new();
        /// <summary>
        /// Replaced as a whole on each change instead of being mutated, so a reader that took the
        /// reference earlier, such as GetFrameworkSession, keeps iterating a consistent snapshot.
        /// </summary>
        Dictionary<IPhpFramework, IPhpFrameworkProjectSession> _frameworkSessions = new();

        /// <summary>All item references the instance is referencing</summary>
        IReference[]? _references;

        /// <summary>
        /// Reference providers returned by ResolveReferences. The field is null until first use and
        /// is set back to null in Dispose.
        /// </summary>
        IProjectReferences[]? _referencesProviders;

        /// <summary>
        /// Whether the <see cref="_frameworks"/> collection is valid.
        /// </summary>
        protected bool _frameworksValid;

        /// <summary>
        /// Framework providers from ResolveFrameworks, built once. Only the instance stored first
        /// has its FrameworksChanged handler attached.
        /// </summary>
        IProjectFrameworks[]? _frameworkProviders;

        /// <summary>
        /// Set by Dispose. UpdateNode throws once it is set, and the lazy getters stop creating
        /// helpers.
        /// </summary>
        bool _disposed;

        #endregion

        protected ProjectContainer()
        {
            // Concurrency level 8, initial capacity 8. FilePathComparer is virtual and is read
            // here, so an override runs before any derived constructor body and must not rely on
            // fields that constructor sets.
            _nodesDict = new ConcurrentDictionary<string, IFileInfo>(8, 8, FilePathComparer);
            _tables = new ProjectTables(this);
            _analysis = new ProjectAnalysis(this);
            // Lets framework sessions be created and disposed as frameworks enter or leave the
            // list. Dispose removes this handler after clearing the list.
            _frameworks.CollectionChanged += this.Frameworks_CollectionChanged;
            // The project listens to its own event so that any environment change also increases
            // Version.
            this.EnvironmentChanged += ProjectContainer_EnvironmentChanged;
        }

        /// <summary>
        /// Gets project name.
        /// </summary>
        public abstract string ProjectName { get; }

        /// <summary>
        /// Used to create the convention provider and the content service. An empty value disables
        /// both.
        /// </summary>
        public abstract string ProjectDir { get; }

        #region IProject, IProjectFolder

        /// <summary>
        /// Occurs when a file is updated.
        /// </summary>
        public event EventHandler<FileUpdatedEventArgs>? FileUpdated;

        /// <summary>
        /// Occurs when a file is removed.
        /// </summary>
        public event EventHandler<FileRemovedEventArgs>? FileRemoved;

        /// <summary>
        /// Occurs when <see cref="Environment"/> changes.
        /// </summary>
        public event EventHandler<EnvironmentChangedEventArgs>? EnvironmentChanged;

        /// <summary>
        /// Occurs when <see cref="References"/> change.
        /// Does not provide information on change of referenced projects.
        /// </summary>
        public event EventHandler? ReferencesChanged;

        /// <summary>
        /// Gets filenames with case-insensitive unique identifier.
        /// </summary>
        public virtual IEqualityComparer<string> FilePathComparer => StringComparer.InvariantCultureIgnoreCase;

        /// <summary>Gets item based on unique identifier within the container.</summary>
        public virtual IFileInfo? GetNode(string filename)
        {
            // A null filename returns null instead of reaching ConcurrentDictionary, which throws
            // on null keys.
            if (filename != null && _nodesDict.TryGetValue(filename, out var node))
            {
                return node;
            }

            return null;
        }

        /// <summary>
        /// Determines whether the container contains item based on its filename.
        /// </summary>
        public bool Contains(string filename)
        {
            // A null filename yields false for the same reason as in GetNode.
            return filename != null &&
                _nodesDict.ContainsKey(filename);
        }

        /// <summary>
        /// Update item with specified filename.
        /// </summary>
        /// <param name="node">
        /// A information about item.
        /// </param>
        /// <param name="code">
        /// Text.
        /// </param>
        public virtual void UpdateNode(IFileInfo node, string code, ContainerUpdateFlags flags)
        {
            // Once the project is disposed, no more nodes are accepted, so listeners never see
            // updates after Closed.
            if (this._disposed)
            {
                throw new ObjectDisposedException(nameof(ProjectContainer));
            }

            node.ThrowIfNull();
            code.ThrowIfNull();

            // TryAdd tells a first insertion apart from a replacement. The node's FileName is the
            // key, so two nodes with paths that differ only in case share one entry by default.
            bool added = _nodesDict.TryAdd(node.FileName, node);

            if (!added) // update
            {
                _nodesDict[node.FileName] = node;
            }

            // Listeners learn from the flags whether the file was new. The caller's own flags are
            // kept and these bits are added to them.
            flags |= added ? ContainerUpdateFlags.AddNode : ContainerUpdateFlags.UpdateNode;

            // The base IsOpenedInEditor returns false, so ChangedInEditor is only set when a
            // subclass overrides it.
            if (this.IsOpenedInEditor(node))
            {
                flags |= ContainerUpdateFlags.ChangedInEditor;
            }

            // The version stays the same when the caller passes NoChange or ContainsErrors for an
            // existing file, but a newly added file always bumps it. For example, ContainsErrors
            // on a known path leaves Version as it was, while the same flags on a new path
            // increase it by one.
            if ((flags & (ContainerUpdateFlags.NoChange | ContainerUpdateFlags.ContainsErrors)) == 0 || added)
            {
                this.IncreaseVersion();
            }

            // Events fire after the dictionary has been written, so a handler that calls GetNode
            // already sees the new node.
            this.FireNodeUpdated(node, code, flags);
            // A no-op in the base class. Subclasses decide here whether to call
            // RaiseUpdateCompleted.
            CheckIfUpdateCompleted();
        }

        /// <summary>
        /// Remove item with specified filename.
        /// </summary>
        public virtual bool RemoveNode(string? filename)
        {
            // A null or unknown filename returns false with no version change and no events.
            if (filename != null &&
                _nodesDict.TryRemove(filename, out var removednode))
            {
                this.IncreaseVersion();

                this.FireNodeRemoved(filename, removednode);

                CheckIfUpdateCompleted();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Convenience overload that forwards to the span version.
        /// </summary>
        public void RemoveNodesWithinDirectory(string prefix) => this.RemoveNodesWithinDirectory(prefix.AsSpan());

        public virtual void RemoveNodesWithinDirectory(ReadOnlySpan<char> prefix)
        {
            // Uses the field rather than the property, so a convention provider is never created
            // just to invalidate it. It receives the prefix before any trailing separator is
            // trimmed.
            _conventionProvider?.InvalidateDirectory(prefix.ToString());

            // After trimming, "C:\proj\" and "C:\proj" select the same nodes.
            prefix = prefix.TrimEnd("\\/".AsSpan()); // root dir does not end with / or \
            // ConcurrentDictionary allows entries to be removed while it is being enumerated. The
            // enumeration is not a snapshot, so nodes added at the same time may or may not be
            // visited.
            foreach (KeyValuePair<string, IFileInfo> item in _nodesDict)
            {
                var key = item.Key;

                // The match always ignores case, whatever FilePathComparer an override supplies.
                if (key.AsSpan().StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    // The match must end at a separator or cover the whole key. With prefix
                    // "C:\proj", the keys "C:\proj\a.php" and "C:\proj" are removed, but
                    // "C:\project\a.php" is not.
                    if (key.Length == prefix.Length ||
                        key[prefix.Length] == Path.DirectorySeparatorChar || key[prefix.Length] == Path.AltDirectorySeparatorChar)
                    {
                        // If another thread removed the key first, TryRemove fails and no removal
                        // event fires for it here.
                        if (_nodesDict.TryRemove(key, out var removednode))
                        {
                            this.FireNodeRemoved(key, removednode);
                        }
                    }
                }
            }

            // Bumped once per call, even when nothing matched, and not once per removed file.
            this.IncreaseVersion();
            CheckIfUpdateCompleted();
        }

        /// <summary>
        /// Clears the container from its content.
        /// </summary>
        public void Clear()
        {
            // Raises no removal events and does not call CheckIfUpdateCompleted. Only the version
            // changes.
            _nodesDict.Clear();
            this.IncreaseVersion();
        }

        /// <summary>
        /// Increases global variable representing container version.
        /// This call is necessary for proper synchronization.
        /// </summary>
        void IncreaseVersion()
        {
            // Interlocked keeps concurrent increments from being lost. Version returns this
            // counter, so any bump tells consumers that cached results may be stale.
            Interlocked.Increment(ref _nodes_version);
        }

        /// <summary>
        /// Gets service.
        /// </summary>
        public virtual T? GetService<T>()
        {

            // Matching uses the exact type of T, so asking for a base or derived interface of
            // these services returns default.
            if (typeof(T) == typeof(SourceUnitProvider))
            {
                // The same shared provider is returned for every project.
                return (T)(object)SourceUnitProvider.Shared;
            }
            else if (typeof(T) == typeof(IConventionProvider))
            {
                // The lazy getter can leave this null, for example when ProjectDir does not exist,
                // in which case the caller gets null.
                return (T?)ConventionProvider;
            }
            else if (typeof(T) == typeof(IProjectFolderContentService))
            {
                // May be null for phar projects, disposed projects, or an empty ProjectDir.
                return (T?)ContentService;
            }
            else if (typeof(T) == typeof(IComposerNodesCollection)) // get only when needed
            {
                // Reading the property creates and initializes the collection on first request,
                // unless EnableComposerNodes is false.
                return (T?)(object?)ComposerNodesCollection;
            }
            else if (typeof(T) == typeof(IProjectLogger))
            {
                // The base Logger is null, so this returns null unless a subclass overrides it.
                return (T?)(object?)this.Logger;
            }
            // The project itself implements the background worker factory through RunAsync.
            if (typeof(T) == typeof(IProjectBackgroundWorkerFactory))
            {
                return (T)(object)this;
            }

            // Any other service type yields default, which is null for reference types.
            return default;
        }

        /// <summary>
        /// Lazy loaded convention provider.
        /// </summary>
        protected virtual IConventionProvider? ConventionProvider
        {
            get
            {
                // Created only when ProjectDir exists on disk. Otherwise it stays null and
                // creation is tried again on the next access.
                if (this._conventionProvider == null &&
                    !string.IsNullOrEmpty(this.ProjectDir) &&
                    Directory.Exists(this.ProjectDir))
                {
                    // Dispose disposes the provider and clears it. After that, a later access may
                    // create a new one if the directory still exists.
                    this._conventionProvider = new ConventionProviderFactory().CreateConventionProvider(this.ProjectDir);
                }

                return this._conventionProvider;
            }
        }

        /// <summary>
        /// Read directly by RemoveNodesWithinDirectory and Dispose so that neither of them creates
        /// the provider.
        /// </summary>
        IConventionProvider? _conventionProvider;

        /// <summary>
        /// Set at most once through CompareExchange in ContentService, and disposed in Dispose.
        /// </summary>
        IProjectFolderContentService? _contentservice;

        /// <summary>
        /// Lazy loaded folder content service including file system watcher.
        /// </summary>
        protected virtual IProjectFolderContentService? ContentService
        {
            get
            {
                // Phar projects, disposed projects and projects without a directory get no content
                // service.
                if (this._contentservice == null &&
                    !this.IsDisposed &&
                    !string.IsNullOrEmpty(this.ProjectDir) &&
                    this is not IPharProject)
                {
                    // Only the first instance stored in the field is kept and returned. The getter
                    // always returns the field value.
                    Interlocked.CompareExchange<IProjectFolderContentService>(ref _contentservice, new FolderContentService(this.ProjectDir, this.ContentServiceCanWatch), null);
                }

                return this._contentservice;
            }
        }

        /// <summary>
        /// Passed as the second argument to FolderContentService, so subclasses can choose that
        /// value.
        /// </summary>
        protected virtual bool ContentServiceCanWatch => true;

        ComposerNodesCollection? _composernodes;

        /// <summary>
        /// Lazy loaded composer nodes collection.
        /// </summary>
        public virtual ComposerNodesCollection? ComposerNodesCollection
        {
            get
            {
                // Nothing is created while EnableComposerNodes is false, which is the base
                // default, or after Dispose.
                if (_composernodes == null && EnableComposerNodes && !IsDisposed)
                {
                    var composer = new ComposerNodesCollection(this);
                    // Only the instance that wins the race is initialized. A losing instance is
                    // disposed without ever being initialized.
                    if (Interlocked.CompareExchange(ref _composernodes, composer, null) == null)
                    {
                        composer.Initialize();
                    }
                    else
                    {
                        composer.Dispose();
                    }
                }

                return this._composernodes;
            }
        }

        /// <summary>
        /// Enumerates filenames within the container.
        /// </summary>
        public IEnumerable<IFileInfo> Files
        {
            // Enumerates the live dictionary lazily each time, so the results can reflect changes
            // made during iteration.
            get { return _nodesDict.Select((p) => p.Value); }
        }

        /// <summary>
        /// Gets the number of items in the container.
        /// </summary>
        public int FilesCount => _nodesDict.Count;

        /// <summary>
        /// Gets <see cref="IPhpProject"/> with given phar file path. Otherwise returns <B>null</B>.
        /// </summary>
        public virtual IPharProject? GetPharFile(string pharFilePath)
        {
            // The base project has no phar files, so this always returns null unless overridden.
            return null;
        }

        /// <summary>
        /// Gets or sets the PHP version and settings information.
        /// </summary>
        public virtual IPhpEnvironment? Environment
        {
            get { return _environment; }
            set
            {
                var oldEnvironment = _environment;
                // Compares references. Setting the same instance again raises no event and does
                // not bump the version.
                if (oldEnvironment != value)
                {
                    _environment = value;
                    // The event fires after the field is updated, so handlers reading Environment
                    // already see the new value.
                    this.RaiseEvent(this.EnvironmentChanged, new EnvironmentChangedEventArgs(oldEnvironment, value));
                }
            }
        }

        /// <summary>
        /// Gets collection of frameworks used in the project.
        /// </summary>
        public ObservableCollection<IPhpFramework> Frameworks
        {
            get
            {
                // Revalidates before returning. Use FrameworksInternal to read the list without
                // triggering provider work.
                UpdateFrameworks();
                return this.FrameworksInternal;
            }
        }

        /// <summary>
        /// Raw access to the list, without the revalidation that Frameworks performs.
        /// </summary>
        internal ObservableCollection<IPhpFramework> FrameworksInternal => _frameworks;

        /// <summary>
        /// Ensures the <see cref="Frameworks"/> is valid.
        /// </summary>
        /// <remarks>
        /// Builtin framework providers and <see cref="ProjectExtension.GetService"/> is responsible for 
        /// adding project frameworks to <see cref="Frameworks"/> or calling project update events.
        /// </remarks>
        protected void UpdateFrameworks()
        {
            // Double-checked locking: the unlocked test skips the lock on the common path, and the
            // second test inside the lock stops two threads from collecting twice.
            if (!_frameworksValid)
            {
                lock (_frameworks)
                {
                    if (!_frameworksValid && !this._disposed)
                    {
                        var frameworks = this.FrameworkProviders.CollectFrameworks();
                        // The ObservableCollection raises CollectionChanged synchronously for each
                        // change made here, so framework sessions are updated while this lock is
                        // held.
                        _frameworks.UpdateList(frameworks);
                        // Set only after the list has been updated. OnFrameworksChanged clears it,
                        // so the next read collects again.
                        _frameworksValid = true;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by all projects. Each resolver is asked separately for every project in
        /// ResolveBuiltinFrameworks.
        /// </summary>
        static readonly IPhpFrameworkResolver[] s_builtinFrameworkResolvers = new IPhpFrameworkResolver[]
        {
             new WellKnownSymbolsFrameworkResolver(),
             new PhpStormMetaFrameworkResolver(),
             new PhpStanFrameworkResolver(),
             new PestFrameworkResolver(),
             new OxidFrameworkResolver(),
             new CodeIgniter3FrameworkResolver(),
             new AliasesFrameworkResolver(),
             new LaravelFrameworkProvider(),
             new BladeFrameworkProvider(),
        };

        /// <summary>
        /// Returns one entry per resolver, in array order, so the result has the same length as
        /// s_builtinFrameworkResolvers.
        /// </summary>
        protected IReadOnlyList<IProjectFrameworks> ResolveBuiltinFrameworks()
        {
            var resolvers = s_builtinFrameworkResolvers;
            // Guards against an empty resolver table by returning a shared empty array.
            if (resolvers == null || resolvers.Length == 0)
            {
                return EmptyArray<IProjectFrameworks>.Instance;
            }

            var results = new IProjectFrameworks[resolvers.Length];

            for (int i = 0; i < resolvers.Length; i++)
            {
                // An entry may be null. FrameworkProviders filters nulls out with WhereNotNull.
                results[i] = resolvers[i].ResolveFrameworks(this);
            }

            return results;
        }

        /// <summary>
        /// Resolves frameworks used in the project.
        /// </summary>
        protected virtual IEnumerable<IProjectFrameworks?> ResolveFrameworks()
        {
            // Subclasses can override this to add providers to, or replace, the built-in ones.
            return ResolveBuiltinFrameworks();
        }

        IReadOnlyList<IProjectFrameworks> FrameworkProviders
        {
            get
            {
                // Built at most once per project. After Dispose, the null field is not refilled,
                // and the getter returns an empty array.
                if (this._frameworkProviders == null && !this._disposed)
                {
                    // instantiate providers
                    var frameworks = ResolveFrameworks().WhereNotNull().ToArray();

                    // hook once
                    if (Interlocked.CompareExchange(ref _frameworkProviders, frameworks, null) == null)
                    {
                        // Hooking the change events only on the stored winner means that exactly
                        // one set of providers invalidates the framework list.
                        for (var i = 0; i < frameworks.Length; i++)
                        {
                            frameworks[i].FrameworksChanged += this.OnFrameworksChanged;
                        }
                    }
                    else
                    {
                        // A losing set is disposed so that no second set of providers stays alive.
                        DisposeFrameworkProviders(ref frameworks);
                    }
                }

                return this._frameworkProviders ?? EmptyArray<IProjectFrameworks>.Instance;
            }
        }

        /// <summary>
        /// Takes the array by ref so that Dispose can pass the field and have it set to null. Each
        /// provider is unhooked first and then disposed if it implements IDisposable.
        /// </summary>
        void DisposeFrameworkProviders(ref IProjectFrameworks[]? frameworks)
        {
            if (frameworks != null)
            {
                for (var i = 0; i < frameworks.Length; i++)
                {
                    var p = frameworks[i];
                    p.FrameworksChanged -= this.OnFrameworksChanged;
                    (p as IDisposable)?.Dispose();
                }

                frameworks = null;
            }
        }

        /// <summary>
        /// Only marks the list stale. The providers are queried again lazily on the next access to
        /// Frameworks or GetFrameworkSession.
        /// </summary>
        protected virtual void OnFrameworksChanged(object? sender, FrameworksChangedEventArgs e)
        {
            _frameworksValid = false;
        }

        /// <summary>
        /// Reset framework sessions.
        /// </summary>
        void Frameworks_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A move changes only order, not membership, so the sessions stay as they are.
            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                return;     // only apply changes in the collection
            }

            // Reset, raised for example by Clear in Dispose, disposes every session and creates
            // none for items that remain in the list afterwards.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                var sessions = _frameworkSessions;
                if (sessions != null)
                {
                    // The empty dictionary is published before the old sessions are disposed, so
                    // readers never pick up a disposed session from the field.
                    _frameworkSessions = new Dictionary<IPhpFramework, IPhpFrameworkProjectSession>();

                    foreach (var item in sessions)
                    {
                        ((IDisposable)item.Value).Dispose();
                    }
                }

                return;
            }

            // Copy-on-write: works on a copy and swaps it in at the end. Replace actions carry
            // both old and new items and are handled by the two loops below.
            var newsessions = new Dictionary<IPhpFramework, IPhpFrameworkProjectSession>(_frameworkSessions);

            if (e.OldItems != null)
            {
                // Removed frameworks lose their session, which is taken out of the map and
                // disposed.
                foreach (IPhpFramework item in e.OldItems)
                {
                    if (newsessions.TryGetValue(item, out var session))
                    {
                        newsessions.Remove(item);
                        ((IDisposable)session).Dispose();
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (IPhpFramework item in e.NewItems)
                {
                    // The base implementation returns null, so no sessions exist unless a subclass
                    // overrides CreateFrameworkSession.
                    var session = CreateFrameworkSession(item);
                    if (session != null)
                    {
                        // connect handlers
                        item.HookProject(session);

                        // An empty session is still passed to HookProject but is not stored, so
                        // GetFrameworkSession never returns it and no removal will dispose it
                        // later.
                        if (!session.IsEmpty)
                        {
                            newsessions[item] = session;
                        }
                    }
                }
            }

            // Publishes the new map in one reference assignment.
            _frameworkSessions = newsessions;
        }

        protected virtual IPhpFrameworkProjectSession? CreateFrameworkSession(IPhpFramework framework) => null;

        /// <summary>
        /// Gets sessions of frameworks of the given type.
        /// </summary>
        public IEnumerable<IPhpFrameworkProjectSession> GetFrameworkSession<TPhpFramework>() where TPhpFramework : IPhpFramework
        {
            // Brings the framework list up to date first, which may in turn rebuild the sessions
            // through CollectionChanged.
            UpdateFrameworks();

            // Reads the field once so that the loop works on one snapshot even if a change swaps
            // in a new dictionary meanwhile.
            var sessions = _frameworkSessions;
            if (sessions.Count != 0)
            {
                ValueList<IPhpFrameworkProjectSession> result = default;

                foreach (var item in sessions)
                {
                    // The test is a type test, so sessions of subclasses of TPhpFramework are
                    // included as well.
                    if (item.Key is TPhpFramework)
                    {
                        result.Add(item.Value);
                    }
                }

                return result.AsReadOnly();
            }

            // A shared empty result when no sessions exist at all.
            return ArrayUtils<IPhpFrameworkProjectSession>.Empty;
        }

        /// <summary>
        /// Provides access to project settings.
        /// </summary>
        public IProjectSettingsStorage Settings { get; protected set; }

        /// <summary>
        /// Gets generated tempfiles for PharFiles used in this project.
        /// </summary>
        public ConcurrentDictionary<string, CachedPharEntry> GeneratedTempDocuments { get; } = new(StringComparer.InvariantCultureIgnoreCase);

        #endregion

        #region Helpers

        /// <summary>
        /// Every event except NodeUpdated and NodeRemoved is raised through these overloads, always
        /// with this project as the sender.
        /// </summary>
        protected virtual void RaiseEvent(EventHandler? handlers) => handlers?.Invoke(this, EventArgs.Empty);
        protected virtual void RaiseEvent<TArgs>(EventHandler<TArgs>? handlers, TArgs args) => handlers?.Invoke(this, args);

        /// <summary>
        /// The base class treats no file as open in an editor.
        /// </summary>
        protected virtual bool IsOpenedInEditor(IFileInfo node) => false;

        #endregion

        #region INodesCollection

        /// <summary>
        /// Occurs when an update of the project has completed.
        /// </summary>
        public event EventHandler? UpdateCompleted;

        /// <summary>
        /// Occurs when the project is being disposed.
        /// </summary>
        public event EventHandler? Closed;

        /// <summary>
        /// Called after every update, removal and directory removal, and whenever a referenced
        /// project completes an update. The base does nothing.
        /// </summary>
        protected virtual void CheckIfUpdateCompleted() { }
        protected void RaiseUpdateCompleted() => RaiseEvent(UpdateCompleted);


        public bool IsDisposed => _disposed;

        /// <summary>
        /// Event raised when a file or a member of project gets removed.
        /// </summary>
        public event Action<string>? NodeRemoved;

        /// <summary>
        /// Event raised when a file or a member of project gets updated.
        /// it passes the entire AST because of the new multifile backing mechanism
        /// </summary>
        public event Action<IFileInfo, string?, ContainerUpdateFlags>? NodeUpdated;

        /// <summary>
        /// Raises NodeUpdated event.
        /// </summary>
        void FireNodeUpdated(IFileInfo node, string? code, ContainerUpdateFlags type)
        {
            // NodeUpdated, with its flags, fires before FileUpdated, which carries only the node
            // and the code.
            NodeUpdated?.Invoke(node, code, type);
            this.RaiseEvent(FileUpdated, new FileUpdatedEventArgs(node, code));
        }

        /// <summary>
        /// Raises NodeRemoved event.
        /// </summary>
        void FireNodeRemoved(string filename, IFileInfo? removednode)
        {
            // NodeRemoved receives just the filename, while FileRemoved also carries the removed
            // node.
            this.NodeRemoved?.Invoke(filename);
            this.RaiseEvent(FileRemoved, new FileRemovedEventArgs(filename, removednode));
        }

        void ProjectContainer_EnvironmentChanged(object? sender, EnvironmentChangedEventArgs e)
        {
            // An environment switch changes analysis results, so it counts as a version change
            // even though no file changed.
            IncreaseVersion();
        }

        #endregion

        #region Project References

        /// <summary>
        /// Gets referenced projects.
        /// </summary>
        public virtual IReference[] References
        {
            get
            {
                // Loads the references on first access, and again after OnReferencesChanged has
                // dropped them.
                this.EnsureReferences();
                return _references ?? ArrayUtils<IReference>.Empty;
            }
        }

        void EnsureReferences()
        {
            // Does nothing after Dispose, so References then returns an empty array.
            if (_references == null && !this._disposed)
            {
                IReference[]? references = QueryReferences();

                // Only the array that wins the race gets its UpdateCompleted handlers attached. A
                // losing array is simply discarded.
                if (Interlocked.CompareExchange(ref _references, references, null) == null)
                {
                    HookReferences(references);
                }
            }
        }

        /// <summary>
        /// The result lists the providers' references first and then every framework provider that
        /// is itself an IReference.
        /// </summary>
        IReference[] QueryReferences()
        {
            var providers = this.ReferenceProviders;

            // The initial capacity is one more than the provider count.
            var list = new List<IReference>(providers.Count + 1);

            if (providers != null)
            {
                for (int i = 0; i < providers.Count; i++)
                {
                    var refenumerable = providers[i].References;
                    if (refenumerable != null)
                    {
                        // Null references returned by a provider are skipped.
                        list.AddRange(refenumerable.WhereNotNull());
                    }
                }
            }

            // Reading FrameworkProviders may create and hook the framework providers as a side
            // effect.
            IReadOnlyList<IProjectFrameworks> frameworks = this.FrameworkProviders;
            for (int i = 0; i < frameworks.Count; i++)
            {
                if (frameworks[i] is IReference reference)
                {
                    list.Add(reference);
                }
            }

            return list.ToArray();
        }

        void Reference_UpdateCompleted(object? sender, EventArgs args)
        {
            // An update finishing in a referenced project re-runs this project's completion check.
            CheckIfUpdateCompleted();
        }

        /// <summary>
        /// Resolves referenced projects for current one.
        /// </summary>
        protected virtual IEnumerable<IProjectReferences?> ResolveReferences()
        {
            // The base project has no reference providers.
            return Enumerable.Empty<IProjectReferences>();
        }

        IReadOnlyList<IProjectReferences> ReferenceProviders
        {
            get
            {
                // Built once. A losing set from a race is unhooked and disposed.
                if (this._referencesProviders == null && !this._disposed)
                {
                    // instantiate providers
                    var providers = ResolveReferences().WhereNotNull().ToArray();

                    // hook changes in the providers 
                    if (Interlocked.CompareExchange(ref _referencesProviders, providers, null) == null)
                    {
                        // Hooks ReferencesChanged on every stored provider so that any provider
                        // change drops the cached references.
                        this._referencesProviders.ForEach(r => r.ReferencesChanged += this.OnReferencesChanged);
                    }
                    else
                    {
                        DisposeReferenceProviders(providers);
                    }
                }

                return this._referencesProviders ?? EmptyArray<IProjectReferences>.Instance;
            }
        }

        /// <summary>
        /// Unhooks every provider first and then disposes those that implement IDisposable.
        /// </summary>
        private void DisposeReferenceProviders(IProjectReferences[]? providers)
        {
            if (providers != null)
            {
                providers.ForEach(r => r.ReferencesChanged -= this.OnReferencesChanged);
                providers.OfType<IDisposable>().ForEach(r => r.Dispose());
            }
        }

        void OnReferencesChanged(object? sender, RefrencesChangedEventArgs e)
        {
            // Only acts when references are loaded, so ReferencesChanged is not raised for a cache
            // that was never filled.
            if (_references != null)
            {
                // references changed, let the project be refreshed
                UnhookReferences(_references);
                // Clearing the field makes the next References access call QueryReferences again.
                _references = null;
                RaiseEvent(ReferencesChanged);
            }
        }

        /// <summary>
        /// Only references that are project containers are followed for UpdateCompleted. Other
        /// references are ignored here.
        /// </summary>
        void HookReferences(IReference?[]? refs)
        {
            if (refs != null)
            {
                foreach (var referredproject in refs.OfType<IProjectContainer>())
                {
                    referredproject.UpdateCompleted += Reference_UpdateCompleted;
                }
            }
        }

        /// <summary>
        /// Mirrors HookReferences so that referenced projects stop calling back into this one.
        /// </summary>
        void UnhookReferences(IReference?[]? refs)
        {
            if (refs != null)
            {
                for (int i = 0; i < refs.Length; i++)
                {
                    if (refs[i] is IProjectContainer referredproject)
                    {
                        referredproject.UpdateCompleted -= Reference_UpdateCompleted;
                    }
                }
            }
        }

        /// <summary>
        /// Global version of current project referenced by other projects.
        /// </summary>
        public virtual int Version => _nodes_version; // single project

        #endregion

        #region ITables

        /// <summary>
        /// These ITables lookups forward straight to the project tables.
        /// </summary>
        ITableType ITables.GetClass(QualifiedName qname) => _tables.GetClass(qname);
        ITableFunction ITables.GetFunction(QualifiedName qname) => _tables.GetFunction(qname);
        ITableConstant ITables.GetConstant(QualifiedName qname) => _tables.GetConstant(qname);
        ITableVar ITables.GetGlobalVar(VariableName name) => _tables.GetGlobalVar(name);

        /// <summary>
        /// File lookup shares the node dictionary and its path comparer with GetNode.
        /// </summary>
        IFileInfo? ITables.GetFile(string fname)
        {
            return this.GetNode(fname);
        }

        /// <summary>
        /// Dynamic property records go to the tables, together with their source file and routine.
        /// </summary>
        void IDynamicTables.SetDynamicProperty(DynamicPropertyKey property, string sourceFile, string routineId, TypeRefContext ctx, TypeRefMask type)
        {
            _tables.SetDynamicProperty(property, sourceFile, routineId, ctx, type);
        }

        public ITableVar? GetDynamicProperty(DynamicPropertyKey property)
        {
            return _tables.GetDynamicProperty(property);
        }

        public IEnumerable<ITableVar> EnumerateDynamicProperties(QualifiedName typeName)
        {
            return _tables.EnumerateDynamicProperties(typeName);
        }

        #endregion

        #region IGlobalNodesCollection

        /// <summary>
        /// Functions, types, constants and globals come from the project tables, while superglobals
        /// and keywords come from shared static manual nodes.
        /// </summary>
        public IEnumerable<IFunctionNode> Functions => _tables.Functions;
        public IEnumerable<ITypeNode> Types => _tables.Types;
        public IEnumerable<IConstantNode> Constants => _tables.Constants;
        public IEnumerable<IVariableNode> GlobalVars => _tables.GlobalVars;
        public IEnumerable<IVariableNode> AutoGlobalVars => ManualNodes.Superglobals;
        public virtual IEnumerable<IKeywordNode> Keywords => ManualNodes.GlobalKeywords;
        public virtual IEnumerable<IKeywordNode> PHPDocKeywords => PhpDocNodes.PHPDocKeywords.Values;

        /// <summary>
        /// Gets node representing the `self` keyword.
        /// </summary>
        public IKeywordNode GetSelfNode(TypeDecl type) => new SelfNode(type);

        /// <summary>
        /// Gets node representing the `parent` keyword.
        /// </summary>
        public IKeywordNode GetParentNode(TypeDecl type) => new ParentNode(type);

        /// <summary>
        /// Gets node representing the `static` keyword.
        /// </summary>
        public IKeywordNode GetStaticNode(TypeDecl type) => new StaticNode(type);

        /// <summary>
        /// The base project reports no magic functions, only magic methods from the manual.
        /// </summary>
        IEnumerable<IFunctionNode> IGlobalNodesCollection.MagicFunctions => Array.Empty<IFunctionNode>();

        IEnumerable<IFunctionNode> IGlobalNodesCollection.MagicMethods => ManualNodes.MagicMethods;

        #endregion

        #region ITypeInheritanceGraph

        /// <summary>
        /// Looks up subtypes of the named type in the project tables.
        /// </summary>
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

        public string? GetGlobalVarSummary(VariableName name)
        {
            // Auto-globals in this list get fixed manual text. Any other name, including an
            // auto-global not listed here, falls through to the table lookup.
            if (name.IsAutoGlobal)
            {
                // hardcoded auto-globals
                if (name == "_COOKIE") return PhpManual.reserved_variables_cookie;
                if (name == "_ENV") return PhpManual.reserved_variables_env;
                if (name == "_FILES") return PhpManual.reserved_variables_files;
                if (name == "_GET") return PhpManual.reserved_variables_get;
                if (name == "GLOBALS") return PhpManual.reserved_variables_globals;
                if (name == "HTTP_RAW_POST_DATA") return PhpManual.reserved_variables_httprawpostdata;
                if (name == "_POST") return PhpManual.reserved_variables_post;
                if (name == "_REQUEST") return PhpManual.reserved_variables_request;
                if (name == "_SERVER") return PhpManual.reserved_variables_server;
                if (name == "_SESSION") return PhpManual.reserved_variables_session;
            }

            // A summary is returned only when the table entry is an INode. Otherwise the result is
            // null.
            var node = _tables.GetGlobalVar(name) as INode;
            return node?.Summary;
        }

        public string? GetThisVarSummary()
        {
            // The same manual text is returned for every project.
            return PhpManual.oop5_variable_this;
        }

        /// <summary>
        /// Returns null when the constant is missing or is not an IConstantNode.
        /// </summary>
        public string? GetConstantSummary(QualifiedName name)
        {
            // check PHP constants
            return (_tables.GetConstant(name) as IConstantNode)?.Summary;
        }

        public string? GetPseudoConstantSummary(PseudoConstUse.Types type)
        {
            // Any pseudo-constant type not listed below gets no summary.
            switch (type)
            {
                case PseudoConstUse.Types.Line: return PhpManual.magic_constant_line;
                case PseudoConstUse.Types.File: return PhpManual.magic_constant_file;
                case PseudoConstUse.Types.Dir: return PhpManual.magic_constant_dir;
                case PseudoConstUse.Types.Function: return PhpManual.magic_constant_function;
                case PseudoConstUse.Types.Class: return PhpManual.magic_constant_class;
                case PseudoConstUse.Types.Method: return PhpManual.magic_constant_method;
                case PseudoConstUse.Types.Namespace: return PhpManual.magic_constant_namespace;
                case PseudoConstUse.Types.Property: return PhpManual.magic_constant_property;
                default: return null;
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Raises Closed before anything is torn down, so listeners still see live services while
        /// they react.
        /// </summary>
        public virtual void Dispose()
        {
            RaiseEvent(this.Closed); // notify folder content service, ...

            // Only helpers that were actually created are disposed. Reading the fields directly
            // avoids creating any helper during teardown.
            this._composernodes?.Dispose();
            this._contentservice?.Dispose();

            // hooks
            this._disposed = true;
            // The disposed flag is set before the providers are unhooked, so the lazy getters no
            // longer recreate them.
            this.EnvironmentChanged -= ProjectContainer_EnvironmentChanged;
            DisposeReferenceProviders(this._referencesProviders);
            // Passing the field by ref sets _frameworkProviders to null.
            DisposeFrameworkProviders(ref _frameworkProviders);

            // Referenced projects stop calling back into this one before the cached array is
            // dropped.
            UnhookReferences(this._references);

            // fields
            Clear();
            // After these fields are cleared, References returns an empty array.
            this._references = null;
            this._referencesProviders = null;
            // Clearing raises a Reset while the handler is still attached, which disposes all
            // framework sessions. The handler is removed only afterwards.
            this._frameworks.Clear();
            this._frameworks.CollectionChanged -= this.Frameworks_CollectionChanged;

            this._tables.Dispose();
            this._analysis.Dispose();
            // Disposed and cleared here. Reading the property later may create a new provider,
            // because the ConventionProvider getter does not check _disposed.
            this._conventionProvider?.Dispose();
            this._conventionProvider = null;

            // Deletes the generated temp files last, after every listener has been told that the
            // project is closing.
            DeleteGenerated();
        }

        /// <summary> Cleanup all generated temp documents except those stating explicitly otherwise. </summary>
        private void DeleteGenerated()
        {
            // Files marked KeepAlive stay on disk, but every entry, kept or not, is removed from
            // the dictionary afterwards.
            foreach (var item in GeneratedTempDocuments)
            {
                if (!item.Value.KeepAlive)
                {
                    // A failed delete is ignored so that Dispose still finishes.
                    try
                    {
                        File.Delete(item.Key);
                    }
                    catch
                    {
                        // the file might be in use or permissions might deny us
                    }
                }
            }

            this.GeneratedTempDocuments.Clear();
        }
        #endregion

        #region IPropertyCollection

        /// <summary>
        /// Indexer access goes straight to the backing collection.
        /// </summary>
        object? IPropertyCollection.this[object key]
        {
            get => _properties[key];
            set => _properties[key] = value;
        }

        void IPropertyCollection.SetProperty(object key, object? value) => _properties.SetProperty(key, value);

        void IPropertyCollection.SetProperty<T>(T value) => _properties.SetProperty<T>(value);

        object? IPropertyCollection.GetProperty(object key) => _properties.GetProperty(key);

        T IPropertyCollection.GetProperty<T>() => _properties.GetProperty<T>();

        /// <summary>
        /// The only public property accessor. The other IPropertyCollection members are reachable
        /// only through the interface.
        /// </summary>
        public T GetPropertyOfType<T>() => _properties.GetPropertyOfType<T>();

        bool IPropertyCollection.TryGetProperty(object key, out object? value) => _properties.TryGetProperty(key, out value);

        bool IPropertyCollection.TryGetProperty<T>(out T value) => _properties.TryGetProperty<T>(out value);

        bool IPropertyCollection.RemoveProperty(object key) => _properties.RemoveProperty(key);

        bool IPropertyCollection.RemoveProperty<T>() => _properties.RemoveProperty<T>();

        void IPropertyCollection.ClearProperties() => _properties.ClearProperties();

        #endregion

        #region IProjectAnalysisDriver

        /// <summary>
        /// The analysis object and its tables come from the ProjectAnalysis created in the
        /// constructor.
        /// </summary>
        public IProjectAnalysis Analysis => _analysis;

        public INodesCollection Tables => _analysis.Tables;

        /// <summary>
        /// The base project targets the latest PHP 7 feature set. Subclasses can override this.
        /// </summary>
        public virtual LanguageFeatures LanguageFeatures => LanguageFeatures.PHP7x_Latest;

        /// <summary>
        /// Always false while EnableComposerNodes is false, whatever state the composer references
        /// are in.
        /// </summary>
        public virtual bool IsLoadPending => this.EnableComposerNodes && ComposerReferences.IsLoadPending;

        public virtual bool IsReadonly { get; } = false;

        /// <summary>
        /// Null when no environment is set.
        /// </summary>
        public PhpEnvironmentId? PhpEnvironmentId => Environment?.Id;

        /// <summary>
        /// We might get double-hits from the user keyboard - so we're taking it easy for 3 seconds		
        /// </summary>
        /// <seealso cref="OpenedNode.TimerCommand.Execute"/>
        private DateTime _cooldown = DateTime.UtcNow;

        /// <summary>
        /// The base project enables every warning flag for every source unit.
        /// </summary>
        public virtual ErrorAnalysisSettings.Flags WarningFlags(SourceUnit unit) => ErrorAnalysisSettings.Flags.All;

        /// <summary>
        /// The base project does nothing with the analysis errors it receives.
        /// </summary>
        public virtual void UpdateAnalysisErrors(IFileInfo node, CommonError[] erritems) { }

        /// <summary>
        /// The base project does not queue the file. It only moves the cooldown 3 seconds ahead of
        /// now, so IsUserIdle stays false for that time.
        /// </summary>
        public virtual void EnqueueNode(IFileInfo file)
        {
            this._cooldown = DateTime.UtcNow.AddSeconds(3);
        }

        /// <summary>
        /// Resets the same cooldown whatever the files or the reanalysis flag, so a call at time t
        /// makes the user idle again only from t+3 seconds.
        /// </summary>
        public virtual void EnqueueNodes(IEnumerable<IFileInfo> files, bool isreanalysis)
        {
            this._cooldown = DateTime.UtcNow.AddSeconds(3);
        }

        /// <summary> True if the user is not typing for longer than 3 seconds (<see cref="_cooldown"/>). </summary>
        public virtual bool IsUserIdle
        {
            get
            {
                bool idle;
                // Compares UTC times, so clock changes caused by time zones do not affect it.
                // Before any enqueue, the cooldown is the creation time, so the user already
                // counts as idle.
                idle = DateTime.UtcNow >= _cooldown;
                return idle;
            }
        }

        #endregion

        #region IPhpProject
        /// <summary>
        /// Ignored by the base project.
        /// </summary>
        public virtual void UpdateErrors(SourceUnit unit, CommonError[] errors) { }
        #endregion

        #region IProjectContainer

        /// <summary>
        /// Reads the field instead of the property, so it never creates the composer collection and
        /// stays false until something has accessed ComposerNodesCollection.
        /// </summary>
        bool IProjectContainer.HasComposerPackages => (this._composernodes != null && !this._composernodes.Nodes.IsEmpty);

        /// <summary>
        /// The base value is false, which turns off the composer collection, IsLoadPending and the
        /// indexing wait.
        /// </summary>
        protected virtual bool EnableComposerNodes => false;

        protected virtual async ValueTask ComposerNodesIndexingTask()
        {
            // Preload composer packages and sets
            if (EnableComposerNodes)
            {
                // Completes only after the composer reference loading counter's AwaitZero has
                // completed.
                await ComposerReferences.LoadingCounter.AwaitZero();
            }
        }

        /// <summary> Yet unused, available for per-project Logging </summary>
        public virtual IProjectLogger? Logger => null;

        #endregion

        public virtual async Task RunAsync(Func<Task> action, CancellationToken cancellation = default)
        {
            // A null action or a token that is already cancelled returns at once without
            // scheduling anything.
            if (action == null || cancellation.IsCancellationRequested)
            {
                return;
            }

            // Runs the action on the thread pool. The continuation runs whether the task succeeds,
            // faults or is cancelled, and it completes normally, so awaiting RunAsync never
            // rethrows the action's failure or a cancellation.
            await Task.Run(action, cancellation).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    // For a faulted task, the message logged is the one on the AggregateException
                    // that wraps the action's exception. A cancelled task has no Exception, so
                    // nothing is logged.
                    this.LogError(t.Exception.Message);
                }
            });
        }
    }
}
