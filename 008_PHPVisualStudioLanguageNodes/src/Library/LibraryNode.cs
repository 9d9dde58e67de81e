/*
 * Holds the functions, types, constants and global variables of one library source, and answers
 * table lookups for them by name. Subclasses assign the protected arrays, which are sorted on
 * assignment and later indexed into lazily built dictionaries that map each name to one node or to
 * several same-named nodes, which are then merged. Type lookups that miss fall back to an alias
 * map, resolved through the containing Tables collection under a per-thread recursion guard.
 * Inheritance and trait-use graphs are built from Types on first query. Names, strings and help
 * URIs are pooled while loading; FreeStringTable ends that phase, so PackUri works only before it,
 * and Dispose frees the pools once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Utilities;
using Renvilia.Text.Compression;

using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Abstract base for library sources; the debugger shows only the library Name, unquoted.
    /// </summary>
    [DebuggerDisplay("{Name,nq}")]
    public abstract class LibraryNode : BaseLibraryNode, ITypeInheritanceGraph, IReference, INodesCollection, ITables, IGlobalNodesCollection, ILibraryNodeLocation, IStringTable, IDisposable
    {
        /// <summary>
        /// Shared library with no content, named "(empty)", using the default language id; its null
        /// location and tables make it fall back to a default location and to itself.
        /// </summary>
        internal static LibraryNode Empty = new LibraryNodeFromContent(new Content(), "(empty)", LibraryNodesProvider.DefaultLanguageId, null, null);

        /// <summary>
        /// Shared counter from which every new instance draws its Version.
        /// </summary>
        private static int s_next_version = 99;

        /// <summary>
        /// Interlocked.Increment gives each instance its own version even when instances are
        /// created on several threads at once.
        /// </summary>
        private readonly int _version = Interlocked.Increment(ref s_next_version);

        /// <summary>Containing set of all tables including this one.</summary>
        internal INodesCollection Tables { get; }

        /// <summary>Access to file and other infromation corresponding to tables nodes.</summary>
        internal ILibraryNodeLocation Location { get; }

        /// <summary>Aliases for built-in types, functions and globals.</summary>
        protected readonly Dictionary<QualifiedName, QualifiedName> _aliases = new Dictionary<QualifiedName, QualifiedName>();

        /// <summary>
        /// All four arrays start as shared empty arrays, so the getters never return null.
        /// </summary>
        private IFunctionNode[] _functions = EmptyArray<IFunctionNode>.Instance;
        private ITypeNode[] _types = EmptyArray<ITypeNode>.Instance;
        private IConstantNode[] _constants = EmptyArray<IConstantNode>.Instance;
        private IVariableNode[] _globalvars = EmptyArray<IVariableNode>.Instance;

        public IFunctionNode[] Functions
        {
            get => _functions;

            protected set
            {
                // A null value becomes the empty array, and the name index is dropped so
                // FunctionsByName rebuilds it from the new array on next use.
                _functions = value ?? EmptyArray<IFunctionNode>.Instance;
                _functionsByName = null;
                NodeComparerByName.OrdinalIgnoreCase.Sort(_functions);
            }
        }

        public ITypeNode[] Types
        {
            get => _types;

            protected set
            {
                _types = value ?? EmptyArray<ITypeNode>.Instance;
                _typesByName = null;
                // Array.Sort reorders the assigned array itself, so the caller's array ends up
                // sorted by name, ignoring case.
                Array.Sort(_types, NodeComparerByName.OrdinalIgnoreCase);
            }
        }

        public IConstantNode[] Constants
        {
            get => _constants;

            protected set
            {
                _constants = value ?? EmptyArray<IConstantNode>.Instance;
                Array.Sort(_constants, NodeComparerByName.OrdinalIgnoreCase);
            }
        }

        public IVariableNode[] GlobalVars
        {
            get => _globalvars;

            protected set
            {
                _globalvars = value ?? EmptyArray<IVariableNode>.Instance;
                // Global variables are sorted with the case-sensitive ordinal comparer, unlike the
                // other three arrays, though VarsByName looks them up ignoring case.
                Array.Sort(_globalvars, NodeComparerByName.Ordinal);
            }
        }

        /// <summary>
        /// Null until first read of FunctionsByName, and reset to null whenever Functions is
        /// assigned.
        /// </summary>
        protected Dictionary<QualifiedName, ArrayOrSingle<IFunctionNode>> _functionsByName;

        internal Dictionary<QualifiedName, ArrayOrSingle<IFunctionNode>> FunctionsByName
        {
            get
            {
                if (_functionsByName == null)
                {
                    // CompareExchange stores the new dictionary only if the field is still null,
                    // so threads racing here may each build one, but all return the first one
                    // stored.
                    Interlocked.CompareExchange(ref _functionsByName, ArrayOrSingle<IFunctionNode>.ToMultiDictionary(Functions, n => n.QualifiedName, QualifiedNameComparer.Instance), null);
                }

                return _functionsByName;
            }
        }

        protected Dictionary<QualifiedName, ArrayOrSingle<ITypeNode>> _typesByName;

        internal Dictionary<QualifiedName, ArrayOrSingle<ITypeNode>> TypesByName
        {
            get
            {
                if (_typesByName == null)
                {
                    Interlocked.CompareExchange(ref _typesByName, ArrayOrSingle<ITypeNode>.ToMultiDictionary(Types, n => n.QualifiedName, QualifiedNameComparer.Instance), null);
                }

                return _typesByName;
            }
        }

        protected Dictionary<QualifiedName, ArrayOrSingle<IConstantNode>> _constantsByName;

        internal Dictionary<QualifiedName, ArrayOrSingle<IConstantNode>> ConstantsByName
        {
            get
            {
                if (_constantsByName == null)
                {
                    Interlocked.CompareExchange(ref _constantsByName, ArrayOrSingle<IConstantNode>.ToMultiDictionary(Constants, n => n.QualifiedName, QualifiedNameComparer.Instance), null);
                }

                return _constantsByName;
            }
        }

        protected Dictionary<string, ArrayOrSingle<IVariableNode>> _varsByName;

        internal Dictionary<string, ArrayOrSingle<IVariableNode>> VarsByName
        {
            get
            {
                if (_varsByName == null)
                {
                    // Keys are plain variable names compared ignoring case, so two variables
                    // differing only in case share one entry.
                    Interlocked.CompareExchange(ref _varsByName, ArrayOrSingle<IVariableNode>.ToMultiDictionary(GlobalVars, n => n.Name, StringComparer.OrdinalIgnoreCase), null);
                }

                return _varsByName;
            }
        }

        ThreadLocal<int> _lazy_recursion; // lazily used in ResolveClass to prevent inifinite recursion in broken dependencies (ResolveClass getting into recursion by resolving other classes that resolve back to _this_)
        /// <summary>
        /// Zero until Dispose runs; any other value stops GetClass from following aliases.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// Both graphs are built from Types at their first query and not rebuilt afterwards;
        /// ExecutionAndPublication runs each factory only once even under concurrent first use.
        /// </summary>
        readonly Lazy<Dictionary<QualifiedName, ITableType[]>> _subtypes;
        readonly Lazy<Dictionary<QualifiedName, QualifiedName[]>> _trait_uses;

        /// <summary>
        /// When no tables collection is given, the library resolves aliases and trait users against
        /// itself; when no location is given, a default location is used.
        /// </summary>
        public LibraryNode(string name, string lang, ILibraryNodeLocation location, INodesCollection tables) : base(null)
        {
            this.Name = name;
            this.LangId = lang;

            this.Tables = tables ?? this;
            this.Location = location ?? new DefaultLibraryNodeLocation();

            _subtypes = new Lazy<Dictionary<QualifiedName, ITableType[]>>(() => TypesToSubtypesDictionary(Types), LazyThreadSafetyMode.ExecutionAndPublication);

            _trait_uses = new Lazy<Dictionary<QualifiedName, QualifiedName[]>>(() => GetTraitUsesDictionary(Types), LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public override string Name { get; }

        public string LangId { get; }

        public override NodeKind Kind => NodeKind.Source;

        public override void GenerateCode(List<string> lines, INode at, ref int atLine)
        {
            // Nothing to generate
        }

        #region IReference

        /// <summary>
        /// A library node references no other nodes.
        /// </summary>
        IReference[] IReference.References => EmptyArray<IReference>.Instance;


        #endregion

        #region ILibraryNodeLocation

        /// <summary>
        /// Help links and spans are delegated to the Location given at construction, or its
        /// default.
        /// </summary>
        bool ILibraryNodeLocation.TryGetHelpUri(INode node, out string uri) => Location.TryGetHelpUri(node, out uri);

        INodeSpan ILibraryNodeLocation.GetNodeSpan(INode node) => Location.GetNodeSpan(node);

        #endregion

        #region ITables

        int ITables.Version => _version;

        /// <summary>
        /// Returns the type registered under qname: a single aliased node is unwrapped to its
        /// original, and several same-named types are combined by MergedClass.Merge. Only when no
        /// type is registered does the alias map apply.
        /// </summary>
        ITableType ITables.GetClass(QualifiedName qname)
        {
            if (TypesByName.TryGetValue(qname, out var resultss))
            {
                if (resultss.IsSingle)
                {
                    var node = resultss.Value as IAliasedTypeNode;
                    return node != null
                        ? node.Original
                        : resultss.Value as ITableType;
                }

                var results = resultss.Value as ITableType[];
                if (results != null)
                {
                    return MergedClass.Merge(results);
                }
            }

            // The alias must differ from qname itself, which stops a name aliased to itself from
            // resolving back into this lookup.
            if (_aliases.TryGetValue(qname, out var alias) && alias != qname && _disposed == 0)
            {
                if (_lazy_recursion == null)
                {
                    Interlocked.CompareExchange(ref _lazy_recursion, new ThreadLocal<int>(), null);
                }

                // The per-thread depth lets only the outermost lookup follow an alias. With
                // aliases A to B and B to A resolved through this instance, GetClass(A) raises the
                // depth to 1, the nested GetClass(B) finds depth 1 and returns null, so A resolves
                // to null instead of recursing forever.
                if (_lazy_recursion.Value < 1)
                {
                    ITableType t = null;
                    _lazy_recursion.Value++;
                    try
                    {
                        t = Tables.GetClass(alias);
                    }
                    finally
                    {
                        // The finally block restores the depth even when the nested lookup throws,
                        // so later lookups on this thread are not blocked.
                        _lazy_recursion.Value--;
                    }

                    if (t != null)
                    {
                        // For a primitive type name, the resolved type is wrapped by
                        // PrimitiveTypeExtensionNode.CreateFrom instead of being returned as
                        // found.
                        if (qname.IsPrimitiveTypeName)
                        {
                            // resolve primitive types as if declared in each of the library source.
                            // there is no such declaration in the library though.
                            return PrimitiveTypeExtensionNode.CreateFrom(t);
                        }

                        return t;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same-named functions are merged into one table function; unlike GetClass there is no
        /// alias fallback, so an unknown name yields null.
        /// </summary>
        ITableFunction ITables.GetFunction(QualifiedName qname)
        {
            if (FunctionsByName.TryGetValue(qname, out var results))
            {
                if (results.IsSingle)
                {
                    return results.Value as ITableFunction;
                }
                else
                {
                    var results2 = results.Value as IFunctionNode[];
                    if (results2 != null)
                    {
                        return MergedFunction.Merge(results2);
                    }
                }
            }

            return null;
        }

        ITableConstant ITables.GetConstant(QualifiedName qname)
        {
            if (ConstantsByName.TryGetValue(qname, out var results))
            {
                if (results.IsSingle)
                {
                    return results.Value as ITableConstant;
                }
                else
                {
                    var results2 = results.Value as ITableConstant[];
                    if (results2 != null)
                    {
                        return MergedConstant.Merge(results2);
                    }
                }
            }

            return null;
        }

        ITableVar ITables.GetGlobalVar(VariableName name)
        {
            // Looks up the variable's Value ignoring case; several matches are merged into one
            // table variable.
            if (VarsByName.TryGetValue(name.Value, out var results))
            {
                if (results.IsSingle)
                {
                    return results.Value as ITableVar;
                }
                else
                {
                    var results2 = results.Value as IVariableNode[];
                    if (results2 != null)
                    {
                        return MergedVar.Merge(results2);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A library has no source files, so file lookups always return null.
        /// </summary>
        IFileInfo ITables.GetFile(string fname) => null;

#endregion

        #region INodesCollection

        IEnumerable<IFunctionNode> INodesCollection.Functions => Functions;

        /// <summary>
        /// When any aliases exist, the declared types are followed by one alias node for each
        /// resolvable alias target.
        /// </summary>
        IEnumerable<ITypeNode> INodesCollection.Types => _aliases.Count == 0 ? Types : Types.ConcatSafe(AliasedTypes);

        /// <summary>
        /// Lazily resolves each alias target through Tables on every enumeration. A single type
        /// node is wrapped under the alias name, a merged class yields one wrapper per constituent
        /// type node, and targets that do not resolve are skipped.
        /// </summary>
        IEnumerable<ITypeNode> AliasedTypes
        {
            get
            {
                foreach (var item in _aliases)
                {
                    ITableType type = Tables.GetClass(item.Value);
                    if (type != null)
                    {
                        if (type is ITypeNode alias)
                        {
                            yield return new AliasedTypeNode(alias, item.Key);
                        }
                        else if (MergedClass.IsMerged(type, out var nodes))
                        {
                            for (int i = 0; i < nodes.Count; i++)
                            {
                                if (nodes[i] is ITypeNode t)
                                {
                                    yield return new AliasedTypeNode(t, item.Key);
                                }
                            }
                        }
                    }
                }
            }
        }

        IEnumerable<IConstantNode> INodesCollection.Constants => Constants;

        IEnumerable<IVariableNode> INodesCollection.GlobalVars => GlobalVars;

        // we do not support CodeSense for these nodes.
        // This is used by global collection.
        public IEnumerable<IVariableNode> AutoGlobalVars => EmptyArray<IVariableNode>.Instance;

        public IEnumerable<IKeywordNode> Keywords => EmptyArray<IKeywordNode>.Instance;

        public IEnumerable<IKeywordNode> PHPDocKeywords => EmptyArray<IKeywordNode>.Instance;

        /// <summary>
        /// Each call creates a new keyword node bound to the given type declaration.
        /// </summary>
        public IKeywordNode GetSelfNode(TypeDecl type) => new SelfNode(type);

        public IKeywordNode GetParentNode(TypeDecl type) => new ParentNode(type);
        public IKeywordNode GetStaticNode(TypeDecl type) => new StaticNode(type);

        #endregion

        #region IGlobalNodesCollection
        /// <summary>
        /// Libraries declare no magic functions or methods.
        /// </summary>
        IEnumerable<IFunctionNode> IGlobalNodesCollection.MagicFunctions => EmptyArray<IFunctionNode>.Instance;
        IEnumerable<IFunctionNode> IGlobalNodesCollection.MagicMethods => EmptyArray<IFunctionNode>.Instance;
        #endregion

        /// <summary>
        /// Maps each base class name and each implemented interface name to the types that name it
        /// directly. For class C extending B and implementing I, the result holds B: [C] and I:
        /// [C].
        /// </summary>
        private static Dictionary<QualifiedName, ITableType[]> TypesToSubtypesDictionary(ITypeNode[] types)
        {
            var subtypes = new Dictionary<QualifiedName, ITableType[]>();

            void Add(ITypeNode subtype, QualifiedName basetype)
            {
                if (subtypes.TryGetValue(basetype, out var ts))
                {
                    // Concat returns a new, longer array, so subtypes stay in the order they
                    // appear in the types array.
                    subtypes[basetype] = ArrayUtils.Concat(ts, subtype);
                }
                else
                {
                    subtypes[basetype] = new ITypeNode[] { subtype };
                }
            }

            foreach (var typenode in types)
            {
                Debug.Assert(typenode != null);

                var baseclassname = typenode.BaseClassName;
                if (baseclassname.HasValue)
                {
                    Add(typenode, (QualifiedName)baseclassname);
                }

                var ifaces = typenode.Implements;
                for (int i = 0; i < ifaces.Length; i++)
                {
                    Add(typenode, (QualifiedName)ifaces[i]);
                }
            }

            return subtypes;
        }

        /// <summary>
        /// Maps each trait name to the names of the classes that use it, taking only trait
        /// references that are named type references.
        /// </summary>
        private static Dictionary<QualifiedName, QualifiedName[]> GetTraitUsesDictionary(ITypeNode[] types)
        {
            var traituses = new Dictionary<QualifiedName, QualifiedName[]>();

            void Add(QualifiedName classname, QualifiedName traitname)
            {
                if (traituses.TryGetValue(traitname, out var ts))
                {
                    traituses[traitname] = ArrayUtils.Concat(ts, classname);
                }
                else
                {
                    traituses[traitname] = new QualifiedName[] { classname };
                }
            }

            foreach (var typenode in types)
            {
                if (typenode.IsClass)   // just to not add interfaces into uses
                {
                    var ttableclass = typenode as ITableTypeWithTraits;
                    if (ttableclass != null)
                    {
                        // collect for each trait, which class uses the trait
                        foreach (var trait in ttableclass.Traits)
                        {
                            foreach (var t in trait.TraitsList)
                            {
                                if (t is INamedTypeRef tname)
                                {
                                    Add(typenode.QualifiedName, tname.ClassName);
                                }
                            }
                        }
                    }
                }
            }

            return traituses;
        }

        /// <summary>
        /// Returns only direct subtypes from the built graph, or a shared empty array when tname
        /// has none.
        /// </summary>
        ITableType[] ITypeInheritanceGraph.GetSubTypes(QualifiedName tname)
        {
            if (_subtypes.Value.TryGetValue(tname, out var ret))
            {
                return ret;
            }

            return EmptyArray<ITableType>.Instance;
        }

        ITableType[] ITypeInheritanceGraph.GetTraitUsers(QualifiedName tname)
        {
            if (_trait_uses.Value.TryGetValue(tname, out var used_by_classes))
            {
                // Class names are resolved through Tables at each call, and names that no longer
                // resolve are dropped from the result.
                return used_by_classes.SelectWhereToArray((x, tables) => tables.GetClass(x), Tables, x => x != null);
            }

            return EmptyArray<ITableType>.Instance;
        }

        #region IStringTable

        /// <summary>
        /// An empty span yields string.Empty. Otherwise a well-known interned string is preferred,
        /// then the shared string table while it exists; once the table is freed, each call
        /// allocates a new string.
        /// </summary>
        string IStringTable.GetOrAdd(ReadOnlySpan<char> value)
        {
            if (value.IsEmpty)
            {
                return string.Empty;
            }

            var intern = StringInterns.TryIntern(value);
            if (intern != null)
            {
                return intern;
            }

            if (_stringtable2 != null)
            {
                return _stringtable2.Add(value);
            }

            return value.ToString();
        }

        #endregion

        /// <summary>
        /// Ends the loading phase: the string table is released, dropping the name table makes
        /// Intern fall back to the base implementation, and a pool that is still a char-separated
        /// builder is replaced by its built form.
        /// </summary>
        protected void FreeStringTable()
        {
            _stringtable2?.Free();
            _stringtable2 = null;
            _qnametable = null;
            _packedStrings = (_packedStrings as PackedStringPool.CharSeparatedPoolBuilder)?.Build() ?? _packedStrings;
        }

        /// <summary>
        /// A null or empty URI yields the default token, as does any call made once the pool has
        /// stopped being a URI builder.
        /// </summary>
        internal CompressedStringToken PackUri(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return default;
            }

            if (_packedStrings is PackedStringPool.UriPoolBuilder uribuilder)
            {
                return uribuilder.AddString(uri.AsSpan());
            }
            else
            {
                return default; // Freed string table? PackUri called at wrong time!
            }
        }

        /// <summary>
        /// Returns null when the current pool cannot map the token back to a string.
        /// </summary>
        internal string UnpackUri(CompressedStringToken token)
        {
            return _packedStrings.TryGetString(token, out var uri) ? uri : null;
        }

        #region StringTable

        /// <summary>
        /// Taken from a shared pool at construction and handed back by FreeStringTable.
        /// </summary>
        private StringTable _stringtable2 = StringTable.GetInstance();
        /// <summary>
        /// Maps a sequence of names to the single interned array returned for it, so equal name
        /// sequences share one array while loading.
        /// </summary>
        private Dictionary<QualifiedName, Name[]> _qnametable = new Dictionary<QualifiedName, Name[]>();

        /// <summary>
        /// Null or empty input yields the shared EmptyNames array. While the name table exists, the
        /// names are wrapped with an empty base name purely to serve as a dictionary key, and the
        /// first interned array stored for an equal key is reused.
        /// </summary>
        internal override Name[] Intern(Name[] names)
        {
            if (names == null || names.Length == 0)
            {
                return Renvilia.PHP.Syntax.Name.EmptyNames;
            }

            if (_qnametable != null)
            {
                var qname = new QualifiedName(Renvilia.PHP.Syntax.Name.EmptyBaseName, names);    // wrapped just temporarily
                if (!_qnametable.TryGetValue(qname, out var clone))
                {
                    clone = _qnametable[qname] = base.Intern(names);
                }

                return clone;
            }

            return base.Intern(names);
        }

        #endregion

        #region PackingString

        /// <summary>
        /// Accepts URIs through PackUri until FreeStringTable replaces it with a built pool.
        /// </summary>
        private ICompressedStringPool _packedStrings = new PackedStringPool.UriPoolBuilder();

        #endregion

        /// <summary>
        /// Increment returns 1 only on the first call, so the string table is freed and the
        /// recursion guard disposed once; later calls do nothing. Exchange clears the guard field
        /// before disposing it.
        /// </summary>
        public virtual void Dispose()
        {
            if (Interlocked.Increment(ref _disposed) == 1)
            {
                FreeStringTable();

                Interlocked.Exchange(ref _lazy_recursion, null)?.Dispose();
            }
        }
    }
}
