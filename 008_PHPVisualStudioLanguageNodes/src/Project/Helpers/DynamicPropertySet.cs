/*
 * Tracks properties that are assigned dynamically on classes, keyed by class name and then
 * property name, and keeps one type mask for each source that set a property. SetProperty moves a
 * source's mask into the class's shared TypeRefContext and then records it, or replaces that
 * source's earlier mask. GetProperty and GetProperties merge the recorded masks into
 * DynamicPropertyVar nodes. RemoveProperties only marks a file as dirty. Entries from dirty files
 * are removed later, across all classes at once, when a read or write finds a dirty entry or when
 * Cleanup is called. A ReaderWriterLockSlim guards the class map and the dirty set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Renvilia.PHP.ControlFlow.Analysis.Dynamic;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes;

namespace PHP.VisualStudio.Language.Nodes.Project.Helpers
{
    /// <summary>
    /// Lightweight <see cref="IFieldNode"/> representing a dynamic property of a class.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("var {_key,nq}")]
    internal sealed class DynamicPropertyVar : INode, IFieldNode
    {
        readonly DynamicPropertyKey _key;
        readonly TypeRefContext _typeCtx;
        /// <summary>
        /// This holds the union of every source's mask and is computed once at construction. The
        /// mask belongs to _typeCtx, not to the caller's context.
        /// </summary>
        readonly TypeRefMask _tmask; // merged types

        DynamicPropertyVar(TypeRefContext ctx, DynamicPropertyKey key)
        {
            _typeCtx = ctx;
            _key = key;
        }

        public DynamicPropertyVar(TypeRefContext ctx, DynamicPropertyKey key, IReadOnlyList<DynamicPropertyType> types)
            : this(ctx, key)
        {
            _tmask = Merge(types);
        }

        /// <summary>
        /// ORs the masks of all sources together. For example, masks 1 and 2 give 3, and an empty
        /// list gives 0.
        /// </summary>
        static TypeRefMask Merge(IReadOnlyList<DynamicPropertyType> types)
        {
            TypeRefMask result = 0;
            for (int i = 0; i < types.Count; i++)
            {
                result |= types[i].ValueType;
            }
            return result;
        }

        #region IFieldNode

        public PhpMemberAttributes MemberAttributes => default;

        QualifiedName Renvilia.PHP.Nodes.Tables.ITableTypeMember.MemberOf => _key.ClassName;

        public Name MemberName => new Name(_key.PropertyName.Value);

        /// <summary>
        /// Translates the merged mask from the owning class's context into ctx, so the result is
        /// valid in the caller's context. The binding and declared arguments are not used.
        /// </summary>
        public TypeRefMask GetExpectedType(ITypeRefContext ctx, ICallSiteContext binding, bool declared = false)
        {
            return ctx.AddToContext(_typeCtx, _tmask);
        }

        #endregion

        #region INode

        public string Name => _key.PropertyName.Value;

        public string Summary => null;

        public NodeKind Kind => NodeKind.Field | NodeKind.DynamicProperty;

        bool IFieldNode.HasTypeHint => true;

        public string VariableKeyword => null;

        public string InitialValue => null;

        #endregion
    }

    /// <summary>
    /// Stands for one recorded assignment: a mask that is already in the class's context, and the
    /// source that produced it. The source's file decides whether the entry is removed during
    /// dirty-file cleanup.
    /// </summary>
    internal struct DynamicPropertyType
    {
        public readonly TypeRefMask ValueType;
        public readonly DynamicPropertySource Source;

        public DynamicPropertyType(TypeRefMask type, DynamicPropertySource source)
        {
            ValueType = type;
            Source = source;
        }
    }

    /// <summary>  
    /// Represents a set of dynamically bound properties.  
    /// </summary>
    internal sealed class DynamicPropertySet
    {
        /// <summary>
        /// Holds the state for one class: its properties by name, and one TypeRefContext shared by
        /// every mask stored for that class.
        /// </summary>
        struct ClassProperties
        {
            public ConcurrentDictionary<VariableName, Property> Properties;
            public TypeRefContext TypeRefContext;

            public static ClassProperties Create()
            {
                return new ClassProperties()
                {
                    Properties = new ConcurrentDictionary<VariableName, Property>(),
                    TypeRefContext = new TypeRefContext()
                };
            }
        }

        /// <summary>
        /// The struct only wraps a list reference. Copies of it, such as values read from the
        /// dictionary, therefore share and change the same list.
        /// </summary>
        struct Property
        {
            public List<DynamicPropertyType> PropertyType { get; private set; }

            public static Property Create()
            {
                return new Property()
                {
                    PropertyType = new List<DynamicPropertyType>(capacity: 1)
                };
            }
        }

        /// <summary>
        /// Maps a class name to its properties. Clear replaces this whole dictionary.
        /// </summary>
        Dictionary<QualifiedName, ClassProperties> _properties = new Dictionary<QualifiedName, ClassProperties>();
        /// <summary>
        /// Files whose entries are stale. It is null when nothing is pending, so Cleanup and
        /// IsDirty return without doing any work.
        /// </summary>
        HashSet<string> _dirtyFiles;

        /// <summary>
        /// NoRecursion means that code already holding the write lock must call CleanupNoLock
        /// rather than Cleanup.
        /// </summary>
        readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Returns true when any entry of the property came from a dirty file. A null set means
        /// nothing is dirty.
        /// </summary>
        static bool IsDirty(HashSet<string> dirtyFiles, Property prop)
        {
            if (dirtyFiles != null)
            {
                var list = prop.PropertyType;
                for (int i = 0; i < list.Count; i++)
                {
                    if (dirtyFiles.Contains(list[i].Source.SourceFile))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the dirty set before taking the lock, so no lock is taken when nothing is
        /// pending.
        /// </summary>
        public void Cleanup()
        {
            if (_dirtyFiles != null)
            {
                _lock.EnterWriteLock();
                try
                {
                    CleanupNoLock();
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// The caller must hold the write lock. The dirty set is cleared first, then dirty entries
        /// are stripped from every property of every class. Properties and classes that were
        /// already empty are removed. A property emptied during this pass stays until a later
        /// cleanup.
        /// </summary>
        void CleanupNoLock()
        {
            var dirtyFiles = _dirtyFiles;
            if (dirtyFiles != null)
            {
                _dirtyFiles = null;

                var emptyKeys = default(ValueList<QualifiedName>);

                foreach (var kv in _properties)
                {
                    if (kv.Value.Properties.Count != 0)
                    {
                        var emptyNames = default(ValueList<VariableName>);
                        foreach (var p in kv.Value.Properties)
                        {
                            var prop = p.Value;
                            if (prop.PropertyType.Count != 0)
                            {
                                Cleanup(dirtyFiles, p.Value);
                            }
                            else
                            {
                                emptyNames.Add(p.Key);
                            }
                        }

                        foreach (var n in emptyNames)
                        {
                            kv.Value.Properties.TryRemove(n, out var _);
                        }
                    }
                    else
                    {
                        emptyKeys.Add(kv.Key);
                    }
                }

                // Keys are gathered during the loop and removed afterwards, because a Dictionary
                // cannot be changed while it is being enumerated.
                foreach (var k in emptyKeys)
                {
                    _properties.Remove(k);
                }
            }
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not shift entries not yet visited. The
        /// shared list is changed in place.
        /// </summary>
        static void Cleanup(HashSet<string> dirtyFiles, Property prop)
        {
            if (dirtyFiles != null)
            {
                var list = prop.PropertyType;
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (dirtyFiles.Contains(list[i].Source.SourceFile))
                    {
                        list.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// The upgradeable read lock lets the nested Cleanup call take the write lock. Returns null
        /// when the class or property is unknown, or when the property has no entries left.
        /// </summary>
        public DynamicPropertyVar GetProperty(DynamicPropertyKey property)
        {
            _lock.EnterUpgradeableReadLock();
            try
            {
                if (_properties.TryGetValue(property.ClassName, out var props))
                {
                    if (props.Properties.TryGetValue(property.PropertyName, out var prop))
                    {
                        if (IsDirty(_dirtyFiles, prop))
                        {
                            Cleanup();
                        }

                        var value = prop.PropertyType;
                        if (value.Count != 0)
                        {
                            return new DynamicPropertyVar(props.TypeRefContext, property, value);
                        }
                    }
                }

                return null;
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Gets enumeration of properties defined in given type.
        /// </summary>
        public IEnumerable<DynamicPropertyVar> GetProperties(QualifiedName className)
        {
            _lock.EnterUpgradeableReadLock();
            try
            {
                if (_properties.TryGetValue(className, out var props))
                {
                    // A single dirty property triggers a full cleanup across all classes.
                    if (props.Properties.Any(p => IsDirty(_dirtyFiles, p.Value)))
                    {
                        Cleanup();
                    }

                    // The sequence is evaluated while the lock is held, so callers get a snapshot.
                    return props.Properties
                        .Where(p => p.Value.PropertyType.Count != 0)
                        .Select(p => new DynamicPropertyVar(props.TypeRefContext, new DynamicPropertyKey(className, p.Key), p.Value.PropertyType))
                        .ToList();
                }

                return Enumerable.Empty<DynamicPropertyVar>();
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// If the same source sets a property twice, one entry remains, holding the newer mask. Two
        /// different sources give two entries, which GetProperty later merges.
        /// </summary>
        public void SetProperty(DynamicPropertyKey property, DynamicPropertySource source, TypeRefContext ctx, TypeRefMask tmask)
        {
            _lock.EnterWriteLock();
            try
            {
                if (!_properties.TryGetValue(property.ClassName, out var props))
                {
                    // The class entry is created on the first write to any of its properties.
                    _properties[property.ClassName] = props = ClassProperties.Create();
                }

                var tctx = props.TypeRefContext;

                if (props.Properties.TryGetValue(property.PropertyName, out var prop))
                {
                    if (IsDirty(_dirtyFiles, prop))
                    {
                        // The write lock is already held here, so the no-lock variant is called.
                        CleanupNoLock();
                    }
                }
                else
                {
                    props.Properties[property.PropertyName] = prop = Property.Create();
                }

                // The mask is rewritten into the class's own context, so every mask in the list
                // refers to the same context and Merge can OR them together.
                var type = new DynamicPropertyType(tctx.AddToContext(ctx, tmask), source);

                var list = prop.PropertyType;
                for (int i = 0; i < list.Count; i++)
                {
                    // Entries are matched by equality of their sources.
                    if (list[i].Source.Equals(source))
                    {
                        list[i] = type; // replace
                        return;
                    }
                }

                // add
                list.Add(type);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Only marks the file; its entries are dropped at the next cleanup. Returns early when no
        /// class has been recorded yet. File names are compared without regard to case.
        /// </summary>
        public void RemoveProperties(string dirtyFile)
        {
            if (_properties.Count == 0)
            {
                return;
            }

            _lock.EnterWriteLock();
            try
            {
                (_dirtyFiles ?? (_dirtyFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase))).Add(dirtyFile);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Drops all recorded properties and pending dirty files by putting a new dictionary in
        /// place.
        /// </summary>
        public void Clear()
        {
            _lock.EnterReadLock();
            try
            {
                _dirtyFiles = null;
                _properties = new Dictionary<QualifiedName, ClassProperties>();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }
    }
}
