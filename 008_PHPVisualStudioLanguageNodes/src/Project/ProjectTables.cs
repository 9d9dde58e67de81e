/*
 * Builds project-wide symbol tables for functions, types, constants, globals, base-to-subtype
 * links and trait-to-user links, keeping them current with the project container's file update and
 * remove events. Each cache subscribes to those events in its constructor and loads every file
 * already in the project. On each update it swaps that file's old node array for the new one under
 * a reader-writer lock and bumps its version. A lookup returns the single node stored for a key,
 * or builds a merged node on each call when several distinct nodes share the key. ProjectTables
 * forwards queries to the caches, keeps dynamic properties itself and unhooks everything in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Renvilia.PHP.ControlFlow.Analysis.Dynamic;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Project.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    #region ProjectTables
    // concurrent
    public sealed class ProjectTables : ITables, ITypeInheritanceGraph, IDynamicTables, IDisposable
    {
        /// <summary>
        /// Kept for the table version, file lookup and unsubscribing in Dispose.
        /// </summary>
        readonly IProjectContainer _project;

        /// <summary>
        /// Each cache subscribes to the project's events on its own and fills itself from the
        /// current files during construction.
        /// </summary>
        readonly ProjectFunctionsCache _functions;
        readonly ProjectTypesCache _classes;
        readonly ProjectConstantsCache _constants;
        readonly ProjectSubTypesCache _subtypes;
        readonly ProjectTraitUseCache _traituses;
        readonly ProjectGlobalsCache _globals;

        /// <summary>
        /// Dynamic properties are stored with the file and routine that set them, so they can be
        /// dropped per file.
        /// </summary>
        readonly DynamicPropertySet _properties = new DynamicPropertySet();

        public ProjectTables(IProjectContainer project)
        {
            // Checked before any cache is built, because every cache constructor subscribes to
            // this same container.
            _project = project ?? throw new ArgumentNullException(nameof(project));

            _functions = new ProjectFunctionsCache(project);
            _classes = new ProjectTypesCache(project);
            _constants = new ProjectConstantsCache(project);
            _subtypes = new ProjectSubTypesCache(project);
            _traituses = new ProjectTraitUseCache(project);
            _globals = new ProjectGlobalsCache(project);

            // These handlers only maintain the dynamic properties, because each cache handles its
            // own updates.
            project.NodeUpdated += project_NodeUpdated;
            project.NodeRemoved += project_NodeRemoved;
        }

        /// <summary>
        /// Any update drops every dynamic property recorded from that file, whatever the flags, so
        /// callers must set them again after re-analysis.
        /// </summary>
        void project_NodeUpdated(IFileInfo node, string code, ContainerUpdateFlags type)
        {
            _properties.RemoveProperties(node.FileName);
        }

        void project_NodeRemoved(string fname)
        {
            _properties.RemoveProperties(fname);
        }

        /// <summary>
        /// These are lazy iterators, so the cache snapshot is taken when enumeration starts, not
        /// when the property is read.
        /// </summary>
        public IEnumerable<IVariableNode> GlobalVars => _globals.EnumerateNodes();

        public IEnumerable<IFunctionNode> Functions => _functions.EnumerateNodes().Cast<IFunctionNode>();

        public IEnumerable<ITypeNode> Types => _classes.EnumerateNodes().Cast<ITypeNode>();

        public IEnumerable<IConstantNode> Constants => _constants.EnumerateNodes().Cast<IConstantNode>();

        /// <summary>
        /// Reports the project's version, not the caches' own counters.
        /// </summary>
        int ITables.Version => _project.Version;

        /// <summary>
        /// Returns null for an unknown name, and a merged node built on each call when several
        /// files declare the name.
        /// </summary>
        public ITableType GetClass(QualifiedName qname)
        {
            return _classes.GetNode(qname);
        }

        public ITableFunction GetFunction(QualifiedName qname)
        {
            return _functions.GetNode(qname);
        }

        public ITableConstant GetConstant(QualifiedName qname)
        {
            return _constants.GetNode(qname);
        }

        public ITableVar GetGlobalVar(VariableName name)
        {
            return _globals.GetNode(name);
        }

        public IFileInfo GetFile(string fname)
        {
            return _project.GetFile(fname);
        }

        public void SetDynamicProperty(DynamicPropertyKey property, string sourceFile, string routineId, TypeRefContext ctx, TypeRefMask type)
        {
            // The source file recorded here is the name that RemoveProperties is later called with
            // on update or removal.
            _properties.SetProperty(property, new DynamicPropertySource(sourceFile, routineId), ctx, type);
        }

        public ITableVar GetDynamicProperty(DynamicPropertyKey property)
        {
            return _properties.GetProperty(property);
        }

        public IEnumerable<ITableVar> EnumerateDynamicProperties(QualifiedName typeName)
        {
            return _properties.GetProperties(typeName);
        }

        public ITableType[] GetSubTypes(QualifiedName tname)
        {
            // GetNode yields a default SubType with null SubTypes when nothing derives from the
            // name; the null is turned into an empty array here.
            ITableType[] subtypes = _subtypes.GetNode(tname).SubTypes;
            return subtypes ?? EmptyArray<ITableType>.Instance;
        }

        public ITableType[] GetTraitUsers(QualifiedName tname)
        {
            // Trait users come from a separate cache with the same SubType shape, so the same null
            // case applies.
            ITableType[] users = _traituses.GetNode(tname).SubTypes;
            return users ?? EmptyArray<ITableType>.Instance;
        }

        /// <summary>
        /// Releases every cache's event subscriptions before its own; the caches' maps stay filled
        /// but no longer follow the project.
        /// </summary>
        public void Dispose()
        {
            _functions.Dispose();
            _classes.Dispose();
            _constants.Dispose();
            _subtypes.Dispose();
            _traituses.Dispose();
            _globals.Dispose();
            _properties.Clear();

            _project.NodeUpdated -= project_NodeUpdated;
            _project.NodeRemoved -= project_NodeRemoved;
        }
    }

    #endregion

    #region ProjectTablesCache<>

    /// <summary>
    /// Handles files list updates and caching.
    /// </summary>
    // concurrent
    internal abstract class ProjectTablesCache<T, TKey> : IDisposable
    {
        /// <summary>
        /// With NoRecursion, no method here may take the lock again while holding it, except to
        /// upgrade from upgradeable read to write.
        /// </summary>
        readonly ReaderWriterLockSlim _rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// A key maps to one node, or to a List of nodes when distinct nodes from different files
        /// share the key.
        /// </summary>
        readonly Dictionary<TKey, /*T|List<T>*/object> _map = new Dictionary<TKey, object>();
        /// <summary>
        /// Holds one node array per file, newest at the head; enumeration walks this list rather
        /// than the map.
        /// </summary>
        readonly LinkedList<object> _list = new LinkedList<object>();
        /// <summary>
        /// Maps a file name, compared case-insensitively, to its list entry so an update or removal
        /// can find the file's previous nodes.
        /// </summary>
        readonly Dictionary<string, LinkedListNode<object>> _files = new Dictionary<string, LinkedListNode<object>>(FileNameComparer);

        /// <summary>
        /// Called on every file update, and UpdateNode reads its Length, so it must return an array
        /// and never null.
        /// </summary>
        protected abstract T[] GetNodes(IFileInfo node);

        protected abstract TKey GetKey(T node);

        /// <summary>
        /// Called under the read lock with a copy of the colliding nodes; it must not touch this
        /// cache's lock.
        /// </summary>
        protected abstract T MergeNodes(IReadOnlyList<T> nodes);

        static StringComparer FileNameComparer => StringComparer.InvariantCultureIgnoreCase;

        /// <summary>
        /// Incremented after each change that actually altered the cache; read without the lock.
        /// </summary>
        int _version;
        public int Version => _version;

        readonly IProjectContainer _project;
        public IProjectContainer Project => _project;

        void IncreaseVersion() => Interlocked.Increment(ref _version);

        protected ProjectTablesCache(IProjectContainer project)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));

            // Runs from the base constructor, so GetNodes is called before any derived constructor
            // body; overrides must not rely on derived fields.
            Initialize(project);
        }

        void Initialize(IProjectContainer project)
        {
            project.NodeUpdated += project_NodeUpdated;
            project.NodeRemoved += project_NodeRemoved;

            // initialize nodes in this cache
            foreach (var f in project.Files)
            {
                // Each existing file goes through the same path as a newly added one; the code
                // text is not used.
                project_NodeUpdated(f, null, ContainerUpdateFlags.Added);
            }
        }

        /// <summary>
        /// Copies the list under the read lock and walks the copy, so writers may change the list meanwhile.
        /// </summary>
        internal IEnumerable<T> EnumerateNodes()
        {
            object[] items;
            _rwLock.EnterReadLock();
            try
            {
                // The copy is taken on the first MoveNext, not when the method is called, and the
                // lock is released before any item is yielded.
                items = _list.ToArray();
            }
            finally
            {
                _rwLock.ExitReadLock();
            }

            foreach (var item in items)
            {
                // File entries are node arrays, each of which is flattened into the output.
                if (item is T[] array)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        yield return array[i];
                    }
                }
                else
                {
                    yield return (T)item;
                }
            }
        }

        /// <summary>
        /// Read without the lock, so the answer may already be out of date when it is used.
        /// </summary>
        public bool IsEmpty => _list.First == null;

        public T GetNode(TKey qname)
        {
            _rwLock.EnterReadLock();
            try
            {
                if (_map.TryGetValue(qname, out var node))
                {
                    // Example: two files each declare function foo, so the key holds a List of two
                    // and the caller gets a merged node built from a copy of that list.
                    return (node is List<T> list) ? MergeNodes(list.ToArray()) : (T)node;
                }
            }
            finally
            {
                _rwLock.ExitReadLock();
            }

            // For the struct SubType the default has null SubTypes, which GetSubTypes and
            // GetTraitUsers turn into an empty array.
            return default(T);
        }

        /// <summary>
        /// Adds given nodes to the dictionary in a thread-safe manner.
        /// </summary>
        protected void AddToDictionary(T[] nodes)
        {
            // Only the key map is filled here; the nodes get no file entry, so they are not
            // enumerated and UpdateNode never replaces them.
            if (nodes == null || nodes.Length == 0)
                return;

            //
            _rwLock.EnterWriteLock();
            try
            {
                AddToDictionaryNoLock(nodes);
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }

            //
            IncreaseVersion();
        }

        /// <summary>
        /// Removes given value from the list.
        /// </summary>
        static bool Remove(List<T> list, T value)
        {
            // Removes only the first matching element.
            var i = IndexOf(list, value);
            if (i >= 0)
            {
                list.RemoveAt(i);
                return true;
            }

            return false;
        }

        static int IndexOf(List<T> list, T value)
        {
            if (list.Count != 0)
            {
                // When T is exactly QualifiedName or SubType, the value and list are reinterpreted
                // as that type and matched with its typed Equals.
                if (typeof(T) == typeof(QualifiedName))
                {
                    var qname = Unsafe.As<T, QualifiedName>(ref value);
                    var qnames = (List<QualifiedName>)(object)list;

                    for (int i = 0; i < qnames.Count; i++)
                    {
                        if (qnames[i].Equals(qname))
                        {
                            return i;
                        }
                    }
                }
                else if (typeof(T) == typeof(ProjectSubTypesCache.SubType))
                {
                    // SubType equality needs the same type name and the very same SubTypes array,
                    // so entries from different files never match.
                    var thisgroup = Unsafe.As<T, ProjectSubTypesCache.SubType>(ref value);
                    var othergroups = (List<ProjectSubTypesCache.SubType>)(object)list;

                    for (int i = 0; i < othergroups.Count; i++)
                    {
                        if (othergroups[i].Equals(thisgroup))
                        {
                            return i;
                        }
                    }
                }
                else
                {
                    // Any other T uses the list's default equality.
                    return list.IndexOf(value);
                }
            }

            return -1;
        }

        void AddToDictionaryNoLock(T[] nodes)
        {
            var map = _map;

            for (int i = 0; i < nodes.Length; i++)
            {
                var node = nodes[i];

                var qname = GetKey(node);
                // A key already holding this same node stays unchanged, but a List gets the node
                // appended even if it is already present.
                if (map.TryGetValue(qname, out var x))
                {
                    if (x is List<T> list)
                    {
                        list.Add(node);
                    }
                    else if (x.Equals(node) == false)
                    {
                        // Example: class C first stored from a.php, then found in b.php, becomes
                        // the list [C from a.php, C from b.php].
                        map[qname] = new List<T>(2) { (T) x, node };
                    }
                }
                else
                {
                    map[qname] = node;
                }
            }
        }

        /// <summary>
        /// A null entry means the file had no nodes cached, so nothing is removed.
        /// </summary>
        void RemoveNoLock(LinkedListNode<object> nodes)
        {
            if (nodes != null)
            {
                foreach (var node in (T[])nodes.Value)
                {
                    var qname = GetKey(node);
                    if (_map.TryGetValue(qname, out var x))
                    {
                        // A single stored node equal to this one is the file's own entry, so the
                        // whole key goes.
                        if (x.Equals(node))
                        {
                            // remove nodes with same name
                            _map.Remove(qname);
                        }
                        else if (x is List<T> list && Remove(list, node) && list.Count == 0)
                        {
                            // A key is dropped only when its list empties; a list left with one
                            // node stays a list and is still passed through MergeNodes.
                            _map.Remove(qname);
                        }
                    }
                }

                // Removing by list node avoids searching the list.
                _list.Remove(nodes);
            }
        }

        protected void UpdateNode(string fname, T[] newnodes)
        {
            // The upgradeable lock lets readers continue while _files is checked, and only one
            // updater or remover can hold it at a time.
            _rwLock.EnterUpgradeableReadLock();
            try
            {
                _files.TryGetValue(fname, out LinkedListNode<object> node);

                // A file with no nodes before and none now changes nothing, so neither the write
                // lock nor the version is touched.
                if (newnodes.Length != 0 || node != null)
                {
                    _rwLock.EnterWriteLock();
                    try
                    {
                        // Old nodes go before new ones are added, so re-parsing a file does not
                        // double its keys.
                        RemoveNoLock(node);

                        if (newnodes.Length != 0)
                        {
                            AddToDictionaryNoLock(newnodes);

                            _files[fname] = _list.AddFirst(newnodes);
                        }
                        else
                        {
                            // A file that now declares nothing loses its entry entirely.
                            _files.Remove(fname);
                        }
                    }
                    finally
                    {
                        _rwLock.ExitWriteLock();
                    }

                    // Bumped after the write lock is released but while the upgradeable lock is
                    // still held.
                    IncreaseVersion();
                }
            }
            finally
            {
                _rwLock.ExitUpgradeableReadLock();
            }
        }

        protected void RemoveNode(string fname)
        {
            _rwLock.EnterUpgradeableReadLock();
            try
            {
                // Unknown file names are ignored without taking the write lock or changing the
                // version.
                if (_files.TryGetValue(fname, out LinkedListNode<object> node))
                {
                    _rwLock.EnterWriteLock();
                    try
                    {
                        RemoveNoLock(node);
                        _files.Remove(fname);
                    }
                    finally
                    {
                        _rwLock.ExitWriteLock();
                    }

                    IncreaseVersion();
                }
            }
            finally
            {
                _rwLock.ExitUpgradeableReadLock();
            }
        }

        void project_NodeUpdated(IFileInfo node, string code, ContainerUpdateFlags type)
        {
            // Each update, whatever its flags, re-reads every node of the file and replaces the
            // old set.
            UpdateNode(node.FileName, GetNodes(node));
        }

        void project_NodeRemoved(string fname)
        {
            RemoveNode(fname);
        }

        public void Dispose()
        {
            // Only unsubscribes; the cached nodes stay readable.
            _project.NodeUpdated -= project_NodeUpdated;
            _project.NodeRemoved -= project_NodeRemoved;
        }
    }

    internal abstract class ProjectTablesCacheByQualifiedName<T> : ProjectTablesCache<T, QualifiedName>
    {
        protected ProjectTablesCacheByQualifiedName(IProjectContainer project) : base(project)
        {
        }

        protected override QualifiedName GetKey(T node)
        {
            // Every T used with this base must implement INodeWithQualifiedName, or the cast
            // throws on add and remove.
            return ((INodeWithQualifiedName)(object)node).QualifiedName;
        }
    }

    internal sealed class ProjectFunctionsCache : ProjectTablesCacheByQualifiedName<ITableFunction>
    {
        public ProjectFunctionsCache(IProjectContainer project) : base(project)
        {
        }

        protected override ITableFunction[] GetNodes(IFileInfo node) => node.Functions;

        /// <summary>
        /// Duplicate function declarations across files come back as one merged function.
        /// </summary>
        protected override ITableFunction MergeNodes(IReadOnlyList<ITableFunction> nodes) => MergedTableNode<MergedFunction, ITableFunction>.Merge(nodes);
    }

    /// <summary>
    /// Cache for all types in the project.
    /// </summary>
    internal sealed class ProjectTypesCache : ProjectTablesCacheByQualifiedName<ITableType>
    {
        public ProjectTypesCache(IProjectContainer project) : base(project)
        {
        }

        protected override ITableType[] GetNodes(IFileInfo node) => node.Types;

        /// <summary>
        /// Types declared in several files are merged into a single class node on each lookup.
        /// </summary>
        protected override ITableType MergeNodes(IReadOnlyList<ITableType> nodes) => MergedTableNode<MergedClass, ITableType>.Merge(nodes);
    }


    internal sealed class ProjectConstantsCache : ProjectTablesCacheByQualifiedName<ITableConstant>
    {
        public ProjectConstantsCache(IProjectContainer project) : base(project)
        {
        }

        protected override ITableConstant[] GetNodes(IFileInfo node) => node.Constants;

        protected override ITableConstant MergeNodes(IReadOnlyList<ITableConstant> nodes) => MergedTableNode<MergedConstant, ITableConstant>.Merge(nodes);
    }

    /// <summary>
    /// Cached list of types derived from given <see cref="QualifiedName"/>.
    /// </summary>
    internal class ProjectSubTypesCache : ProjectTablesCache<ProjectSubTypesCache.SubType, QualifiedName>
    {
        public ProjectSubTypesCache(IProjectContainer project) : base(project)
        {
        }

        /// <summary>
        /// Allocates the pooled list on first use; each base name gets its own entry holding a
        /// one-element array.
        /// </summary>
        protected static void Add(ref List<SubType> subtypes, ITypeNode subtype, QualifiedName basetype)
        {
            if (subtypes == null) subtypes = Renvilia.PHP.DocComments.ObjectPool.ListPool<SubType>.Allocate();
            subtypes.Add(new SubType { TypeName = basetype, SubTypes = new ITypeNode[] { subtype } });
        }

        protected override SubType[] GetNodes(IFileInfo node)
        {
            List<SubType> entries = null;

            foreach (ITypeNode type in node.Types)
            {
                QualifiedNameSpec basename = type.BaseClassName;
                // Types without a base class add only their interface entries.
                if (basename.HasValue)
                    Add(ref entries, type, (QualifiedName)basename);

                foreach (var iface in type.Implements)
                    Add(ref entries, type, (QualifiedName)iface);
            }

            // The pooled list is turned into an array and returned to the pool; with no entries a
            // shared empty array is used.
            return entries != null ? entries.GetArrayAndFree() : EmptyArray<SubType>.Instance;
        }

        protected override QualifiedName GetKey(SubType node) => node.TypeName;

        protected override SubType MergeNodes(IReadOnlyList<SubType> nodes)
        {
            // An empty input gives a SubType with an empty type name and no subtypes.
            if (nodes.Count == 0)
            {
                return SubType.Empty;
            }

            // SubType is a struct, so changing r changes only this copy and not the entries stored
            // in the map.
            var r = nodes[0];
            if (nodes.Count > 1)
            {
                using (ListPool<ITypeNode>.Scoped(out var list))
                {
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        list.AddRange(nodes[i].SubTypes);
                    }
                    // Example: entries (A, [B]) and (A, [C]) from two files merge into (A, [B,
                    // C]).
                    r.SubTypes = list.ToArray();
                }
            }

            return r;
        }

        public struct SubType : IEquatable<SubType>
        {
            public QualifiedName TypeName;
            public ITypeNode[] SubTypes;

            public static SubType Empty => new SubType { TypeName = new QualifiedName(Name.EmptyBaseName), SubTypes = EmptyArray<ITypeNode>.Instance };

            public bool Equals(SubType other)
            {
                // Arrays are compared by reference, matching the check in IndexOf.
                return other.TypeName.Equals(this.TypeName) && other.SubTypes == this.SubTypes;
            }
        }
    }

    /// <summary>
    /// Cached list of types derived from given <see cref="QualifiedName"/> - by using traits.
    /// </summary>
    internal sealed class ProjectTraitUseCache : ProjectSubTypesCache
    {
        public ProjectTraitUseCache(IProjectContainer project) : base(project)
        {
        }

        /// <summary>
        /// Same entry shape as for base types, but keyed by each trait name a type uses.
        /// </summary>
        protected override SubType[] GetNodes(IFileInfo node)
        {
            List<SubType> entries = null;

            foreach (ITypeNode type in node.Types)
            {
                // Only types that expose trait uses contribute entries.
                if (type is ITableTypeWithTraits tableWithTraits)
                {
                    foreach (var usetraits in tableWithTraits.Traits)
                    {
                        foreach (var traitname in usetraits.TraitsList)
                        {
                            // Trait references that are not named type references are skipped.
                            if (traitname is INamedTypeRef nameref)
                            {
                                Add(ref entries, type, nameref.ClassName);
                            }
                        }
                    }
                }
            }

            // With no trait uses in the file, the shared empty array is returned, so UpdateNode
            // only drops the file's old entry.
            return entries != null ? entries.GetArrayAndFree() : EmptyArray<SubType>.Instance;
        }
    }
    #endregion
}
