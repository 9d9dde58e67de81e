/*
 * Keeps a map from qualified name to entity, filled from each indexed file through the subclass's
 * GetNodes and kept current by the project container's update and removal events. Each key holds
 * either a single node or, when several nodes share a name, a List<T> of them, which GetNode
 * passes to MergeNodes. A ReaderWriterLockSlim guards the map and the file table: lookups take
 * read locks, and the event handlers write under a write lock. Dispose detaches the handlers and
 * clears both tables, after which handlers return early and lookups yield default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Cache of dictionary which is automatically updated when indexin new source file (<see cref="IProjectContainer.NodeUpdated"/>) or removed (<see cref="IProjectContainer.NodeRemoved"/>).
    /// The cache maps quialified name to given entity (determined by <see cref="GetNodes"/> method).
    /// The cache is synchronized for multi-threading use.
    /// </summary>
    internal abstract class ProjectTablesCache<T> : IDisposable
    {
        /// <summary>
        /// The container whose events feed the cache, kept so Dispose can unsubscribe from the same
        /// instance.
        /// </summary>
        private readonly IProjectContainer _project;

        /// <summary>
        /// Optimized to read lock.
        /// But should be mainly locked for reading, eg. Default Recursion policy.
        /// </summary>
        private readonly ReaderWriterLockSlim _rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Each value is either a T or a List&lt;T&gt; of colliding definitions; Dispose sets the
        /// field to null.
        /// </summary>
        private Dictionary<QualifiedName, object> _map = new Dictionary<QualifiedName, object>();

        /// <summary>
        /// Last indexed IFileInfo per file name, compared ignoring case, used to recompute a file's
        /// previous nodes when it is updated or removed.
        /// </summary>
        private Dictionary<string, IFileInfo> _files = new Dictionary<string, IFileInfo>(StringComparer.InvariantCultureIgnoreCase);

        protected ProjectTablesCache(IProjectContainer project)
        {
            if (project == null)
                throw new ArgumentNullException("project");

            _project = project;
            // Subscribing here means the cache starts empty and fills only as later events arrive.
            project.NodeUpdated += project_NodeUpdated;
            project.NodeRemoved += project_NodeRemoved;
        }

        /// <summary>
        /// Gets node by its qualified name. Can return <c>null</c> reference.
        /// </summary>
        public T GetNode(QualifiedName qname)
        {
            // The field is copied before locking, so a concurrent Dispose that nulls it is caught
            // by the null check below.
            var dict = _map;

            _rwLock.EnterReadLock();
            try
            {
                object node;

                if (dict != null && dict.TryGetValue(qname, out node))
                {
                    var list = node as List<T>;
                    // A list means two or more definitions share the name, and the subclass
                    // decides how to combine them into one T.
                    return (list != null) ? MergeNodes(list) : (T)node;
                }
            }
            finally
            {
                _rwLock.ExitReadLock();
            }

            // Reached when the name is unknown or the cache has been disposed.
            return default(T);
        }

        /// <summary>
        /// Async. save token.
        /// Adds nodes into the dictionary. 
        /// </summary>
        static void AddToDictionaryNoLock(Dictionary<QualifiedName, object> dict, T[] nodes)    // private, locked by caller
        {
            for (int i = 0; i < nodes.Length; i++)
            {
                var node = nodes[i];
                // Every node must implement INodeWithQualifiedName, or this cast throws.
                var key = ((INodeWithQualifiedName)node).QualifiedName;

                object oldnode;
                if (dict.TryGetValue(key, out oldnode))
                {
                    var list = oldnode as List<T>;
                    if (list != null)
                    {
                        list.Add(node); // inner collision
                    }
                    else if (oldnode != (object)node)
                    {
                        // A different instance with the same name turns the single entry into a
                        // two-item list; re-adding the very same instance is ignored.
                        dict[key] = new List<T> { (T)oldnode, node }; // outer collision
                    }
                }
                else
                {
                    dict[key] = node;   // first occurance of this name
                }
            }
        }

        /// <summary>
        /// Async. safe token.
        /// Removed nodes from the dictionary. 
        /// </summary>
        static void RemoveFromDictionaryNoLock(Dictionary<QualifiedName, object> dict, T[] nodes)    // private, locked by caller
        {
            if (dict != null && nodes != null && nodes.Length > 0)
            {
                for (int i = 0; i < nodes.Length; i++)
                {
                    var node = nodes[i];
                    var key = ((INodeWithQualifiedName)node).QualifiedName;

                    object oldnode;
                    if (dict.TryGetValue(key, out oldnode))
                    {
                        // Reference comparison, so only the stored instance itself removes the
                        // key.
                        if (oldnode == (object)node)
                        {
                            dict.Remove(key);   // removed only definition
                        }
                        else
                        {
                            var list = oldnode as List<T>;
                            if (list != null)
                            {
                                // The list may shrink to one or zero items but stays a list, so
                                // GetNode still routes it through MergeNodes.
                                list.Remove(node); // removed definition from collision
                            }
                        }
                    }
                }
            }
        }

        void project_NodeUpdated(IFileInfo node, string code, ContainerUpdateFlags type)
        {
            var files = _files; // atomic read
            var map = _map; // atomic read
            if (files == null || map == null)   // disposed
                return;

            // Computed before any lock is taken, so the subclass's GetNodes runs without holding
            // it.
            var new_nodes = GetNodes(node);

            if ((type & ContainerUpdateFlags.NoChange) == 0)
            {
                // Masking both bits and comparing with Added picks this branch only when Added is
                // set and Updated is not; Added|Updated goes to the replace branch below.
                if ((type & (ContainerUpdateFlags.Added | ContainerUpdateFlags.Updated)) == ContainerUpdateFlags.Added)   // added && !updated
                {
                    if (new_nodes.Length > 0)
                    {
                        // adds nodes
                        _rwLock.EnterWriteLock();
                        try
                        {
                            AddToDictionaryNoLock(map, new_nodes);
                            files[node.FileName] = node;
                        }
                        finally
                        {
                            _rwLock.ExitWriteLock();
                        }
                    }
                }
                else    // updated
                {
                    // An upgradeable read lock lets the old entry be read while other readers
                    // continue, and only one thread holds it at a time, so the upgrade to a write
                    // lock below cannot deadlock with another updater.
                    _rwLock.EnterUpgradeableReadLock();
                    try
                    {
                        // get old file nodes
                        IFileInfo oldfile;
                        // Old nodes are recomputed from the stored IFileInfo, and removal matches
                        // by reference, so GetNodes must return the same instances for the same
                        // file info for them to be removed.
                        var old_nodes = files.TryGetValue(node.FileName, out oldfile)
                            ? GetNodes(oldfile)
                            : Renvilia.PHP.Syntax.EmptyArray<T>.Instance;

                        // replace old nodes with new nodes
                        if (old_nodes.Length > 0 || new_nodes.Length > 0)
                        {
                            _rwLock.EnterWriteLock();
                            try
                            {
                                // Removing before adding keeps names that a file still defines
                                // from being listed twice.
                                RemoveFromDictionaryNoLock(map, old_nodes);
                                AddToDictionaryNoLock(map, new_nodes);

                                // Stored only when there were nodes to swap; if both sets are
                                // empty the previous entry remains.
                                files[node.FileName] = node;
                            }
                            finally
                            {
                                _rwLock.ExitWriteLock();
                            }
                        }
                    }
                    finally
                    {
                        _rwLock.ExitUpgradeableReadLock();
                    }
                }
            }
        }

        void project_NodeRemoved(string fname)
        {
            var files = _files; // atomic read
            if (files == null)  // disposed
                return;

            _rwLock.EnterUpgradeableReadLock();
            try
            {
                // get old file nodes
                IFileInfo oldfile;
                if (files.TryGetValue(fname, out oldfile))
                {
                    // Nodes are recomputed from the last stored file info, not taken from the
                    // event.
                    var old_nodes = GetNodes(oldfile);
                    if (old_nodes.Length > 0)
                    {
                        _rwLock.EnterWriteLock();
                        try
                        {
                            RemoveFromDictionaryNoLock(_map, old_nodes);
                        }
                        finally
                        {
                            _rwLock.ExitWriteLock();
                        }
                    }
                }
            }
            finally
            {
                _rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Extracts the entities of type T defined in a file; called for both the new and the
        /// previously stored file info.
        /// </summary>
        protected abstract T[] GetNodes(IFileInfo node);

        /// <summary>
        /// Combines same-named definitions into the single result of GetNode, and receives the live
        /// list while the read lock is held.
        /// </summary>
        protected abstract T MergeNodes(IList<T> nodes);

        public void Dispose()
        {
            // Unsubscribing first stops new events before the tables are cleared below.
            _project.NodeUpdated -= project_NodeUpdated;
            _project.NodeRemoved -= project_NodeRemoved;

            // mark as disposed, no more updates expected
            _files = null;

            // releases memory
            _map = null;
        }
    }
}
