/*
 * Records, per class and per property name, the types that analysis in each context gave to
 * properties created at run time, all behind one reader-writer lock. SetProperty adds or replaces
 * one entry per context. RemoveProperties only marks a file dirty, and stale entries are purged
 * lazily when a lookup or write next meets a property that holds one. That purge sweeps the whole
 * set and empties the dirty list in one pass.
 */
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Dynamic;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.TypeRef;
using System.Threading;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// One typing of a property from one context; ValueType only has meaning within TypeCtx, and
    /// SourceFile is the value that dirty marking matches against.
    /// </summary>
    struct DynamicPropertyType
    {
        public readonly TypeRefContext TypeCtx;

		public TypeRefMask ValueType;

        public string SourceFile { get { return TypeCtx.SourceUnit.FilePath; } }

		public DynamicPropertyType(TypeRefContext ctx, TypeRefMask type)
		{
            TypeCtx = ctx;
			ValueType = type;
		}
    }

    sealed class DynamicPropertySet
    {
		struct ClassProperties
		{
			public Dictionary<VariableName, Property> Properties;

			public static ClassProperties Create()
			{
				return new ClassProperties { Properties = new Dictionary<VariableName, Property>() };
			}
		}

		struct Property
        {
			public readonly VariableName PropertyName;

			public readonly List<DynamicPropertyType> PropertyType;

			public Property(VariableName name)
			{
				this.PropertyName = name;
				this.PropertyType = new List<DynamicPropertyType>(1);
			}
        }

		private Dictionary<QualifiedName, ClassProperties> _properties = new Dictionary<QualifiedName, ClassProperties>();
        /// <summary>
        /// Null when nothing is pending, which lets lookups skip the dirty scan; paths are compared
        /// case-insensitively.
        /// </summary>
        private HashSet<string> _dirtyFiles;

        /// <summary>
        /// Reads take an upgradeable lock so they can enter the write lock inside Cleanup; with
        /// NoRecursion, code that already holds the write lock calls CleanupNoLock instead.
        /// </summary>
        readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        static bool IsDirty(HashSet<string> dirtyFiles, Property prop)
        {
			if (dirtyFiles != null)
			{
				var lst = prop.PropertyType;
				for (int i = 0; i < lst.Count; i++)
				{
					if (dirtyFiles.Contains(lst[i].SourceFile))
					{
						return true;
					}
				}
			}

			return false;
		}

		void Cleanup()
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

		/// <summary>
		/// Needs the write lock. The dirty set is detached first, so one sweep covers every file
		/// marked so far. Properties and classes that are already empty when reached are collected
		/// and removed after each loop, because removing during foreach would throw. Lists emptied
		/// by this sweep stay until a later one.
		/// </summary>
		void CleanupNoLock()
		{
			var dirtyFiles = _dirtyFiles;
			if (dirtyFiles != null)
			{
				_dirtyFiles = null;

				List<QualifiedName> clz = null;

				foreach (var clp in _properties)
				{
					if (clp.Value.Properties.Count != 0)
					{
						List<VariableName> col = null;

						foreach (var p in clp.Value.Properties)
						{
							if (p.Value.PropertyType.Count != 0)
							{
								Cleanup(dirtyFiles, p.Value);
							}
							else
							{
								// cleanup unused:
								if (col == null)
								{
									col = new List<VariableName>();
								}

								col.Add(p.Key);
							}
						}

						// cleanup columns:
						if (col != null)
						{
							foreach (var cl in col)
							{
								clp.Value.Properties.Remove(cl);
							}
						}
					}
					else
					{
						if (clz == null)
						{
							clz = new List<QualifiedName>();
						}
						clz.Add(clp.Key);
					}
				}

				// cleanup empty:
				if (clz != null)
				{
					foreach (var c in clz)
					{
						_properties.Remove(c);
					}
				}
			}
        }

        static void Cleanup(HashSet<string> dirtyFiles, Property prop)
        {
            if (dirtyFiles != null)
			{
				var lst = prop.PropertyType;
				// Walks backwards so RemoveAt does not shift entries not yet checked.
				for (int i = lst.Count - 1; i >= 0; i--)
				{
					if (dirtyFiles.Contains(lst[i].SourceFile))
					{
						lst.RemoveAt(i);
					}
				}
			}
        }

        /// <summary>
        /// Null when the class or property is unknown; after a purge the copy may be empty, e.g.
        /// set A::$x from a.php, mark a.php dirty, and this call returns an empty array.
        /// </summary>
        public DynamicPropertyType[] GetProperty(DynamicPropertyKey property)
		{
			_lock.EnterUpgradeableReadLock();
			try
			{
				ClassProperties vars;
				Property prop;

				if (_properties.TryGetValue(property.ClassName, out vars) && vars.Properties.TryGetValue(property.PropertyName, out prop))
				{
					if (IsDirty(_dirtyFiles, prop))
					{
						Cleanup();
					}

					return prop.PropertyType.ToArray();
				}

				return null;
			}
			finally
			{
				_lock.ExitUpgradeableReadLock();
            }
        }

        public IEnumerable<KeyValuePair<VariableName, DynamicPropertyType[]>> GetProperties(Renvilia.PHP.Syntax.QualifiedName className)
        {
			_lock.EnterUpgradeableReadLock();
			try
			{
				ClassProperties clz;

				if (_properties.TryGetValue(className, out clz))
				{
					// Properties left without entries are filtered out below, so a property fed
					// only by dirty files is not listed.
					if (clz.Properties.Values.Any(p => IsDirty(_dirtyFiles, p)))
					{
						Cleanup();
					}

					// The sequence is built while the lock is held, so callers never read
					// the live dictionaries.
					return clz.Properties.Values.Where(p => p.PropertyType.Count != 0).Select(p => new KeyValuePair<VariableName, DynamicPropertyType[]>(p.PropertyName, p.PropertyType.ToArray())).ToArray();
				}

				return null;
			}
			finally
			{
				_lock.ExitUpgradeableReadLock();
			}
		}
		
        /// <summary>
        /// An entry from the same context is overwritten in place, so each context holds at most
        /// one entry per property.
        /// </summary>
        public void SetProperty(DynamicPropertyKey property, TypeRefContext ctx, TypeRefMask type)
        {
            _lock.EnterWriteLock();
			try
			{
				ClassProperties clz;
				Property prop;

				if (!_properties.TryGetValue(property.ClassName, out clz))
				{
					_properties[property.ClassName] = clz = ClassProperties.Create();
				}

				if (clz.Properties.TryGetValue(property.PropertyName, out prop))
				{
					if (IsDirty(_dirtyFiles, prop))
					{
						// Already under the write lock. The held property still has entries, so
						// the sweep keeps it and its list, which then gets the new entry below.
						CleanupNoLock();
					}
				}
				else
				{
					clz.Properties[property.PropertyName] = prop = new Property(property.PropertyName);
				}

				var item = new DynamicPropertyType(ctx, type);
				var lst = prop.PropertyType;
				for (int i = 0; i < lst.Count; i++)
				{
					if (lst[i].TypeCtx == ctx)
					{
						lst[i] = item;
						return;
					}
				}

				lst.Add(item);
			}
			finally
			{
				_lock.ExitWriteLock();
			}
        }

        /// <summary>
        /// Only records the file; its entries remain until the next sweep.
        /// </summary>
        public void RemoveProperties(string dirtyFile)
        {
            _lock.EnterWriteLock();
			try
			{
				var dirtyFiles = _dirtyFiles;
				if (dirtyFiles == null)
				{
					dirtyFiles = _dirtyFiles = new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);
				}

				dirtyFiles.Add(dirtyFile);
			}
			finally
			{
				_lock.ExitWriteLock();
			}
        }

        public void Clear()
        {
            _lock.EnterWriteLock();
			try
			{
				_dirtyFiles = null;
				_properties = new Dictionary<QualifiedName, ClassProperties>();
			}
			finally
			{
				_lock.ExitWriteLock();
			}
		}
    }
}
