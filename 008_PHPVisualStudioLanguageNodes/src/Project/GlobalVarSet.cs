/*
 * Indexes the variables that routines pull in with the global keyword, per source file and per
 * routine, and merges them by name into aggregate nodes for lookups. SetGlobalVar replaces one
 * routine's list and RemoveGlobalVars drops a whole file; both run under the write lock and
 * discard the by-name cache. Readers go through EnsureCache, which rebuilds that cache from every
 * file on first use after a change, so an aggregate draws on all files that declare the name.
 */
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Dynamic;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Collection of known global variables indexed upon source files.
    /// </summary>
    internal sealed class GlobalVarSet
    {
        /// <summary>
        /// <c>file name</c> => [<c>routine</c> => <c>set of globals</c>]
        /// </summary>
        readonly Dictionary<string/*!*/, Dictionary<AstNode, GlobalVarNode[]>/*!*/>/*!*/_set = new Dictionary<string, Dictionary<AstNode, GlobalVarNode[]>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards _set only; the by-name cache is published and discarded by swapping the
        /// reference, with a separate monitor serializing rebuilds.
        /// </summary>
        readonly System.Threading.ReaderWriterLockSlim _lock = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// <c>global $variable;</c> name => node.
        /// </summary>
        private Dictionary<Renvilia.PHP.Syntax.VariableName/*!*/, GlobalVarNodeFromMany> _globalsByName;
        /// <summary>
        /// Double-checked lazy build: the field is read without locking for the common case,
        /// lock(this) stops concurrent readers from building twice, and the read lock keeps writers
        /// out while _set is read. Because the new cache is published before the read lock is
        /// released, a writer's reset always lands after it, so a cache built from old data is not
        /// left in place.
        /// </summary>
        Dictionary<Renvilia.PHP.Syntax.VariableName/*!*/, GlobalVarNodeFromMany> EnsureCache()
        {
            var cache = _globalsByName; if (cache != null) return cache;
            lock (this)
            {
                if ((cache = _globalsByName) != null)
                    return cache;

                _lock.EnterReadLock();
                try
                {
                    // Flattens files, then routines, then variables, and groups the result by
                    // name. ToLookup materializes the groups, so the cache does not refer back to
                    // the live dictionaries. For example, global $a declared in routines of two
                    // files ends up in one aggregate.
                    var s = _set.Values.SelectMany(dict => dict.Values).SelectMany(vars => vars).ToLookup(g => g.VariableName);
                    cache = s.ToDictionary(gr => gr.Key, gr => new GlobalVarNodeFromMany(gr.Key, gr));

                    _globalsByName = cache;
                    return cache;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Gets <see cref="IVariableNode"/> element for given variable name.
        /// </summary>
        public IVariableNode GetGlobalVar(Renvilia.PHP.Syntax.VariableName name)
        {
            // Null when no routine in any file declares the name.
            GlobalVarNodeFromMany gref;
            EnsureCache().TryGetValue(name, out gref);
            return gref;
        }

        public IEnumerable<IVariableNode> GlobalVars
        {
            // The cached dictionary is only ever replaced, never changed, so this view stays fixed
            // even if the set changes afterwards.
            get { return EnsureCache().Values; }
        }

        /// <summary>
        /// Sets for given source file cache of globals used in given routine.
        /// </summary>
        public void SetGlobalVar(IRoutine routine, TypeRefContext ctx, List<GlobalVarData> globals)
        {
            // The file key comes from the context's source unit, so routines are grouped by their
            // file. A later call for the same routine element replaces its globals wholesale.
            var file = ctx.SourceUnit.FilePath;
            _lock.EnterWriteLock();
            try
            {
                Dictionary<AstNode, GlobalVarNode[]> funcs;

                if (!_set.TryGetValue(file, out funcs))
                {
                    _set[file] = funcs = new Dictionary<AstNode, GlobalVarNode[]>();
                }

                funcs[routine.Element] = globals.Select(data => new GlobalVarNode(ctx, data)).ToArray();

                // Clear cached globals
                _globalsByName = null;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes the file indexing.
        /// </summary>
        public void RemoveGlobalVars(string fname)
        {
            // The cache is reset only when the file was actually indexed; the key lookup ignores
            // case.
            _lock.EnterWriteLock();
            try
            { 
                // Clear cached globals
                if (_set.Remove(fname))
                {
                    _globalsByName = null;
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Completely clears the collection and cached values.
        /// </summary>
        public void Clear()
        {
            _lock.EnterWriteLock();
            try
            {
                _set.Clear();
                _globalsByName = null;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }

    /// <summary>
    /// Immutable representation of global variable introduced using <c>global</c> keyword.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("global ${Name,nq}")]
    internal sealed class GlobalVarNode : IVariableNode
    {
        /// <summary>
        /// Global variable name.
        /// </summary>
        internal Renvilia.PHP.Syntax.VariableName VariableName { get { return _data.Name; }}

        /// <summary>
        /// Context from where the variable is known.
        /// To store the types with context using <see cref="TypeRefContext.ToString(Renvilia.PHP.Nodes.TypeRef.TypeRefMask, bool, Renvilia.PHP.Syntax.NamingContext)"/>.
        /// </summary>
        readonly TypeRefContext _ctx;

        /// <summary>
        /// Global variable info.
        /// </summary>
        readonly GlobalVarData _data;

        public GlobalVarNode(TypeRefContext ctx, GlobalVarData data)
        {
            _ctx = ctx;
            _data = data;
        }

        #region Node

        public string Summary
        {
            get
            {
                return this._data.Summary;
            }
        }

        public string Name { get { return _data.Name.Value; } }

        public NodeKind Kind { get { return NodeKind.Variable; } }

        #endregion

        #region ITableVar

        public string VariableKeyword
        {
            get
            {
                return "global";
            }
        }

        /// <summary>
        /// Null when the context is missing or the type is void, meaning nothing is known;
        /// otherwise the mask is rendered in the context it was inferred in.
        /// </summary>
        public string KnownType
        {
            get
            {
                return (_ctx != null && _data.Type != TypeRefMask.VoidType)
                    ? _ctx.ToString(_data.Type)
                    : null;
            }
        }

        public string InitialValue
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Returns void when the type is unknown, so it adds nothing when aggregated; otherwise the
        /// mask is moved from the declaring context into the caller's.
        /// </summary>
        public TypeRefMask GetExpectedType(ITypeRefContext ctx, bool declared = false)
        {
            return _ctx == null || _data.Type == TypeRefMask.VoidType
                ? TypeRefMask.VoidType
                : ctx.AddToContext(_ctx, _data.Type);
        }

        #endregion
    }

    /// <summary>
    /// Aggregation of global variables from multiple source files.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("global ${Name,nq}")]
    internal sealed class GlobalVarNodeFromMany : IVariableNode
    {
        readonly Renvilia.PHP.Syntax.VariableName _name;
        /// <summary>
        /// The per-file nodes with this name; when built by EnsureCache, this is a lookup group.
        /// </summary>
        readonly IEnumerable<IVariableNode> _vars;

        public GlobalVarNodeFromMany(Renvilia.PHP.Syntax.VariableName name, IEnumerable<IVariableNode> vars)
        {
            Debug.Assert(vars != null);

            _vars = vars;
            _name = name;
        }

        #region ITableVar

        public string VariableKeyword => "global";

        /// <summary>
        /// Unions the split type names of every part that has a type, ignoring case. For example,
        /// int from one file and INT plus string from another give two names. Returns null when no
        /// part knows a type.
        /// </summary>
        public string KnownType
        {
            get
            {
                HashSet<string> types = null;

                foreach (var v in _vars)
                {
                    var t = v.KnownType;
                    if (t != null)
                    {
                        if (types == null)
                        {
                            types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        }

                        types.UnionWith(PHPDoc.SplitTypeName(t));
                    }
                }

                Debug.Assert(types == null || types.Count != 0);

                return types == null ? null : string.Join(PHPDoc.TypeNamesSeparatorString, types.ToArray());
            }
        }

        public string InitialValue => null;

        public string Name => _name.Value;

        /// <summary>
        /// Returns the first non-blank summary, in the order the parts are enumerated.
        /// </summary>
        public string Summary
        {
            get
            {
                foreach (var v in _vars)
                {
                    var summary = v.Summary;
                    if (!string.IsNullOrWhiteSpace(summary))
                    {
                        return summary;
                    }
                }

                return null;
            }
        }

        public NodeKind Kind => NodeKind.Variable;

        /// <summary>
        /// A part reporting AnyType is skipped rather than absorbing the others, and void results
        /// add nothing; if nothing remains, the result is AnyType. For example, parts int, any and
        /// void give int, while parts any and void give AnyType.
        /// </summary>
        public TypeRefMask GetExpectedType(ITypeRefContext ctx, bool declared = false)
        {
            TypeRefMask result = TypeRefMask.VoidType;

            foreach (var v in _vars)
            {
                var type = v.GetExpectedType(ctx, declared);

                if (type.IsAnyType)
                {
                    continue;   // AnyType | x == AnyType
                }

                result |= type;  // aggregated type from all usages of the variable
            }

            return (result == TypeRefMask.VoidType)
                ? TypeRefMask.AnyType
                : result;
        }

        #endregion
    }
}
