/*
 * Presents a project and its referenced node collections as one combined set of symbol tables,
 * framework hooks and Laravel/Blade metadata. Most lookups ask the project first and then each
 * entry of References in array order. Types and functions are combined through MergedTableNode,
 * while the other lookups take the first non-null hit. Control-flow analysis hooks are forwarded
 * to the project's frameworks under a per-thread re-entry flag. Per-thread ClassRefGraph instances
 * are cached until the project reports an update, a removal or a change of references. The
 * constructor subscribes to those project events, and Dispose detaches them again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Dynamic;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using ObjectPool = Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Frameworks;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Library;
using PHP.VisualStudio.Language.Nodes.Manual;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Implements every listed interface by forwarding to three sources: the project container, the
    /// collections in References, and the project's Frameworks list. The order in which these are
    /// consulted differs from member to member, so check each method before relying on a
    /// precedence.
    /// </summary>
    public sealed class ProjectTablesWithReferences :
        INodesCollection,
        ITables,
        IGlobalNodesCollection,
        IDynamicTables,
        IClassRefGraphProvider,
        ISummaryTables,
        ICfgAnalysisExtension,
        ITypeInheritanceGraph,
        ILaravelFramework,
        IBladeComponentsProvider,
        IExpectedArgumentsProvider,
        IServerVariableProvider,
        IBladeFileScopeProvider,
        IHasPhpEnvironment,
        IDisposable
    {
        /// <summary>
        /// Enumeration of referenced tables participating in the merge.
        /// </summary>
        INodesCollection[] References => _project.References;

        /// <summary>
        /// The container that supplies References, Frameworks, the environment and most
        /// single-source lookups; the constructor rejects null, so it is never null afterwards.
        /// </summary>
        private readonly IProjectContainer _project;

        /// <summary>Gets value indicating the collection has been disposed.</summary>
        private bool _disposed;

        /// <summary>
        /// Any file update invalidates every cached per-thread graph; the next read of Graph on
        /// each thread builds a fresh ClassRefGraph over the current tables.
        /// </summary>
        private void project_NodeUpdated(IFileInfo node, string code, ContainerUpdateFlags type)
        {
            _threadGraphs.Clear();
        }

        /// <summary>
        /// A removed file could still be referenced by a cached graph, so all of them are dropped
        /// the same way.
        /// </summary>
        private void project_NodeRemoved(string fname)
        {
            _threadGraphs.Clear();
        }

        /// <summary>
        /// A change in References alters what GetClass and the other lookups return, so the cached
        /// graphs are discarded here too.
        /// </summary>
        private void Project_ReferencesChanged(object sender, EventArgs e)
        {
            _threadGraphs.Clear();
        }

        /// <summary>
        /// Ignores its thread-id argument: every graph it builds wraps this merged instance rather
        /// than the project alone, so graph lookups see referenced libraries as well.
        /// </summary>
        private readonly Func<int, ClassRefGraph> _graph_factory;

        /// <summary>
        /// Keyed by ManagedThreadId, giving each thread its own graph instance; the event handlers
        /// clear the whole dictionary rather than single entries.
        /// </summary>
        private readonly ConcurrentDictionary<int, ClassRefGraph> _threadGraphs
                        = new ConcurrentDictionary<int, ClassRefGraph>();

        /// <summary>
        /// GetOrAdd stores one graph per thread id; under a race the factory may run more than
        /// once, but only one result is kept.
        /// </summary>
        public ClassRefGraph Graph => _threadGraphs.GetOrAdd(Thread.CurrentThread.ManagedThreadId, _graph_factory);

        /// <summary>
        /// Thread local additional recursion protection.
        /// <in-cycle> is faster than traversing the execution stack to determine the recursion.
        /// </summary>
        private readonly ThreadLocal<bool> _incycle = new ThreadLocal<bool>();

        /// <summary>
        /// Merges a collection with <see cref="ITables"/> into one <see cref="ITables"/>.
        /// </summary>
        /// <param name="project">The project to take <see cref="ITables"/> from.</param>
        public ProjectTablesWithReferences(IProjectContainer project)
        {
            // The event subscriptions below keep this instance reachable from the project until
            // Dispose removes them.
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _graph_factory = _ => new ClassRefGraph(this);
            project.ReferencesChanged += Project_ReferencesChanged;
            project.NodeUpdated += project_NodeUpdated;
            project.NodeRemoved += project_NodeRemoved;
        }

        /// <summary>
        /// Incremental version of the table, increased on each change.
        /// </summary>
        public int Version
        {
            get
            {
                // Starts from the project's version and XORs in each reference's version shifted
                // by its position plus one. Example: project 5 with references at versions 1 and 2
                // gives 5 ^ (1 << 1) ^ (2 << 2) = 5 ^ 2 ^ 8 = 15.
                int version = _project.Version;
                var references = References;
                for (int i = 0; i < references.Length; i++)
                {
                    version ^= references[i].Version << (i + 1);
                }

                return version;
            }
        }

        public ITableType GetClass(QualifiedName qname)
        {
            // The project's class is the starting value, and each reference's class of the same
            // name is folded in through Merge, in reference order.
            ITableType type = _project.GetClass(qname);

            // Find all libraries that contains the same class, merge found members into one class
            INodesCollection[] references = References;
            for (int i = 0; i < references.Length; i++)
            {
                type = MergedTableNode<MergedClass, ITableType>.Merge(type, references[i].GetClass(qname));
            }

            // The Composer vendor book is consulted only when neither the project nor any
            // reference produced a class, the project reports Composer packages, and the provider
            // actually has the book.
            if (type == null && _project.HasComposerPackages && LibraryNodesProvider.Instance.TryGetComposerBook(out LibraryNode vendors))
            {
                type = ((ITables)vendors).GetClass(qname);
            }

            return type;
        }

        public ITableFunction GetFunction(QualifiedName qname)
        {
            // Same merge scheme as GetClass, but with no vendor-book fallback.
            ITableFunction func = _project.GetFunction(qname);

            // Find all libraries that contain functions with the same name, merge found overloads into one node
            INodesCollection[] references = References;
            for (int i = 0; i < references.Length; i++)
            {
                func = MergedTableNode<MergedFunction, ITableFunction>.Merge(func, references[i].GetFunction(qname));
            }

            return func;
        }

        public ITableConstant GetConstant(QualifiedName qname)
        {
            // Find first library that contains the constant
            foreach (var collection in References)
            {
                var constant = collection.GetConstant(qname);
                if (constant != null)
                {
                    return constant;
                }
            }

            // Then search in project itself
            return _project.GetConstant(qname);
        }

        public ITableVar GetGlobalVar(VariableName name)
        {
            // Superglobals are answered only from ManualNodes; the project and references are
            // never asked for them, and an auto-global name that is not in that list yields null.
            if (name.IsAutoGlobal)
            {
                foreach (var node in ManualNodes.Superglobals)
                {
                    if (name.Equals(node.Name)) return node;
                }

                return null;
            }

            // For ordinary globals the project wins, and otherwise the first reference with a
            // non-null result is used.
            ITableVar variable = _project.GetGlobalVar(name);
            if (variable == null)
            {
                // ...and look in references
                foreach (var collection in References)
                {
                    if ((variable = collection.GetGlobalVar(name)) != null)
                    {
                        break;
                    }
                }
            }

            return variable;
        }

        public IFileInfo GetFile(string fname)
        {
            // First look in project itself
            IFileInfo file = _project.GetFile(fname);
            if (file == null)
            {
                // ...then look in references
                foreach (var collection in References)
                {
                    if ((file = collection.GetFile(fname)) != null)
                    {
                        break;
                    }
                }
            }

            return file;
        }

        /// <summary>
        /// Null when the project has no environment.
        /// </summary>
        public PhpEnvironmentId? PhpEnvironmentId => _project.Environment?.Id;

        /// <summary>
        /// Dynamic properties are written to and read from the project only; references are never
        /// consulted for them.
        /// </summary>
        void IDynamicTables.SetDynamicProperty(DynamicPropertyKey property, string sourceFile, string routineId, TypeRefContext ctx, TypeRefMask type)
            => _project.SetDynamicProperty(property, sourceFile, routineId, ctx, type); // allows Collection[props]->property=...

        public ITableVar GetDynamicProperty(DynamicPropertyKey property)
        {
            return _project.GetDynamicProperty(property);
        }

        public IEnumerable<ITableVar> EnumerateDynamicProperties(QualifiedName typeName)
            => _project.EnumerateDynamicProperties(typeName);

        #region INodesCollection

        public IEnumerable<IFunctionNode> Functions
        {
            get
            {
                // Unlike GetFunction, no Merge happens here. Each reference's sequence is appended
                // after the project's in reference order via ConcatSafe, so the same name can
                // appear more than once. Types, Constants and GlobalVars below follow the same
                // pattern.
                var result = _project.Functions;
                var references = References;
                for (int i = 0; i < references.Length; i++)
                {
                    result = result.ConcatSafe(references[i].Functions);
                }

                return result;
            }
        }

        public IEnumerable<ITypeNode> Types
        {
            get
            {
                var result = _project.Types;
                var references = References;
                for (int i = 0; i < references.Length; i++)
                {
                    result = result.ConcatSafe(references[i].Types);
                }

                return result;
            }
        }

        public IEnumerable<IConstantNode> Constants
        {
            get
            {
                var result = _project.Constants;
                var references = References;
                for (int i = 0; i < references.Length; i++)
                {
                    result = result.ConcatSafe(references[i].Constants);
                }

                return result;
            }
        }

        public IEnumerable<IVariableNode> GlobalVars
        {
            get
            {
                var result = _project.GlobalVars;
                var references = References;
                for (int i = 0; i < references.Length; i++)
                {
                    result = result.ConcatSafe(references[i].GlobalVars);
                }

                return result;
            }
        }

        public IEnumerable<IVariableNode> AutoGlobalVars
        {
            get
            {
                // Comes only from ManualNodes, independent of the project and references.
                return ManualNodes.Superglobals;
            }
        }

        #endregion

        #region IGlobalNodesCollection

        /// <summary>
        /// Keyword lists and the self/parent/static keyword nodes are taken from the project alone.
        /// </summary>
        public IEnumerable<IKeywordNode> Keywords => _project.Keywords;
        public IEnumerable<IKeywordNode> PHPDocKeywords => _project.PHPDocKeywords;

        IKeywordNode IGlobalNodesCollection.GetSelfNode(TypeDecl type) => _project.GetSelfNode(type);
        IKeywordNode IGlobalNodesCollection.GetParentNode(TypeDecl type) => _project.GetParentNode(type);
        IKeywordNode IGlobalNodesCollection.GetStaticNode(TypeDecl type) => _project.GetStaticNode(type);

        /// <summary>
        /// Always an empty sequence, while MagicMethods comes from ManualNodes.
        /// </summary>
        IEnumerable<IFunctionNode> IGlobalNodesCollection.MagicFunctions { get { return ArrayUtils<IFunctionNode>.Empty; } }

        IEnumerable<IFunctionNode> IGlobalNodesCollection.MagicMethods { get { return ManualNodes.MagicMethods; } }

        #endregion

        #region ISummaryTables

        public string GetGlobalVarSummary(VariableName name)
        {
            // For ordinary names, references implementing ISummaryTables are asked first and the
            // first non-null summary wins. Auto-global names skip straight to the project, which
            // is also the fallback for everything else.
            if (!name.IsAutoGlobal)
            {
                foreach (var coll in References)
                {
                    if (coll is ISummaryTables coll2)
                    {
                        var summary = coll2.GetGlobalVarSummary(name);
                        if (summary != null)
                        {
                            return summary;
                        }
                    }
                }
            }

            return _project.GetGlobalVarSummary(name);
        }

        public string GetThisVarSummary()
        {
            return _project.GetThisVarSummary();
        }

        public string GetConstantSummary(QualifiedName name)
        {
            return _project.GetConstantSummary(name);
        }

        public string GetPseudoConstantSummary(PseudoConstUse.Types type)
        {
            return _project.GetPseudoConstantSummary(type);
        }

        #endregion

        /// <summary>
        /// Determined whether extension is currently performing some kind of analysis.
        /// Prevents infinite recursions.
        /// </summary>
        /// <returns><c>True</c> if analysis can continue, <c>false</c> otherwise.</returns>
        private bool EnterRecursionCheck()
        {
            if (_disposed || _incycle.Value)
            {
                return false;
            }

            _incycle.Value = true;
            return true;
        }

        private void ExitRecursionCheck()
        {
            _incycle.Value = false;
        }

        /// <summary>
        /// Asks each project framework in list order, and the first one that reports success ends
        /// the search. The flag is shared by all three hooks, so a framework calling back into any
        /// of them on the same thread gets false immediately.
        /// </summary>
        bool ICfgAnalysisExtension.TryAnalyseFunction(
            LocalsState state,
            ClassRefGraph graph,
            IRoutine routine,
            ClassRefNode callingClass,
            QualifiedName function,
            CallSignature callsignature,
            ref TypeRefMask tmask)
        {
            if (EnterRecursionCheck())
            {
                try
                {
                    var frameworks = _project.Frameworks;

                    for (int i = 0; i < frameworks.Count; i++)
                    {
                        // The as-cast yields null for frameworks without the extension, and "==
                        // true" turns that null into a skip.
                        if ((frameworks[i] as ICfgAnalysisExtension)?.TryAnalyseFunction(
                                state, graph, routine, callingClass, function, callsignature, ref tmask) == true)
                        {
                            return true;
                        }
                    }
                }
                finally
                {
                    // Clears the flag even when a framework throws or the loop returns early;
                    // otherwise this thread would see false from every later hook call.
                    ExitRecursionCheck();
                }
            }

            return false;
        }

        /// <summary>
        /// Same first-success scan and re-entry guard as TryAnalyseFunction, using a pattern match
        /// instead of the as-cast.
        /// </summary>
        bool ICfgAnalysisExtension.TryGetArrayItemType(
            TypeRefContext ctx,
            ClassRefGraph graph,
            ITypeContext types,
            ClassRefNode type,
            Expression index,
            ref TypeRefMask tmask)
        {
            if (EnterRecursionCheck())
            {
                try
                {
                    var frameworks = _project.Frameworks;

                    for (int i = 0; i < frameworks.Count; i++)
                    {
                        if (frameworks[i] is ICfgAnalysisExtension extension && extension.TryGetArrayItemType(ctx, graph, types, type, index, ref tmask))
                        {
                            return true;
                        }
                    }
                }
                finally
                {
                    ExitRecursionCheck();
                }
            }

            return false;
        }

        /// <summary>
        /// Same scheme again, for the type a lambda argument at position pindex is expected to
        /// have.
        /// </summary>
        bool ICfgAnalysisExtension.TryGetExpectedLambdaType(TypeRefContext ctx, Renvilia.PHP.ControlFlow.TypeRef.IFunctionCallContext call, int pindex, ref TypeRefMask tmask)
        {
            if (EnterRecursionCheck())
            {
                try
                {
                    var frameworks = _project.Frameworks;

                    for (int i = 0; i < frameworks.Count; i++)
                    {
                        if (frameworks[i] is ICfgAnalysisExtension extension && extension.TryGetExpectedLambdaType(ctx, call, pindex, ref tmask))
                        {
                            return true;
                        }
                    }
                }
                finally
                {
                    ExitRecursionCheck();
                }
            }

            return false;
        }

        #region IDisposable

        /// <summary>
        /// Idempotent. _disposed is set before the ThreadLocal is disposed, so EnterRecursionCheck
        /// returns false without touching the ThreadLocal. Cached graphs are left in the
        /// dictionary.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;

                _incycle.Dispose();

                _project.ReferencesChanged -= Project_ReferencesChanged;
                _project.NodeUpdated -= project_NodeUpdated;
                _project.NodeRemoved -= project_NodeRemoved;
            }
        }

        #endregion

        #region ITypeInheritanceGraph

        /// <summary>
        /// Allocates only when two or more sources return non-empty arrays; otherwise the single
        /// non-empty array, or the empty instance, is returned as it is. Example: project [A],
        /// first reference [], second reference [B, C] gives a pooled list [A, B, C], which is
        /// copied to an array and freed back to the pool.
        /// </summary>
        ITableType[] ITypeInheritanceGraph.GetSubTypes(QualifiedName tname)
        {
            var result = Renvilia.PHP.Syntax.EmptyArray<ITableType>.Instance;
            List<ITableType> allocated = null;

            if (_project is ITypeInheritanceGraph graph)
            {
                result = graph.GetSubTypes(tname);
            }

            foreach (var coll in References)
            {
                if (coll is ITypeInheritanceGraph graph2)
                {
                    var subtypes = graph2.GetSubTypes(tname);

                    if (result.Length == 0)
                    {
                        // first subtype found:
                        result = subtypes;
                    }
                    else if (subtypes.Length != 0)
                    {
                        if (allocated == null)
                        {
                            allocated = ObjectPool.ListPool<ITableType>.Allocate();
                            allocated.AddRange(result);
                        }

                        allocated.AddRange(subtypes);
                    }
                }
            }

            if (allocated != null)
            {
                return ObjectPool.ListPool<ITableType>.GetArrayAndFree(allocated);
            }

            return result;
        }

        /// <summary>
        /// Concatenates arrays directly each time another non-empty source appears; a reference
        /// that returns null or an empty array is skipped.
        /// </summary>
        ITableType[] ITypeInheritanceGraph.GetTraitUsers(QualifiedName tname)
        {
            var result = Renvilia.PHP.Syntax.EmptyArray<ITableType>.Instance;

            if (_project is ITypeInheritanceGraph graph)
            {
                result = graph.GetTraitUsers(tname);
            }

            foreach (var coll in References)
            {
                if (coll is ITypeInheritanceGraph graph2)
                {
                    var traitUsers = graph2.GetTraitUsers(tname);
                    if (traitUsers != null && traitUsers.Length != 0)
                    {
                        result = result.Length != 0
                            ? ArrayUtils<ITableType>.Concat(result, traitUsers)
                            : traitUsers;
                    }
                }
            }

            return result;
        }

        #endregion

        #region ILaravelFramework

        /// <summary>
        /// Returns the same shared ServerVariableProvider instance on every call.
        /// </summary>
        IWellKnownArrayVariableProvider IServerVariableProvider.Provider => ServerVariableProvider.Instance;

        bool ILaravelFramework.TryResolveServiceClass(string serviceName, out QualifiedName serviceClass)
        {
            // Follows alias chains through at most three lookups. Example: "cache" resolves to an
            // empty class with alias "cache.store", which then resolves to a class, and that class
            // is returned. The loop stops early on a non-empty class, on a definition without an
            // alias, or when the name becomes null.
            for (int i = 0; i < 3 && serviceName != null; i++)
            {
                if (((ILaravelFramework)this).TryResolveServiceDefinition(serviceName, out serviceClass, out var serviceAlias))
                {
                    if (!string.IsNullOrEmpty(serviceClass.Name.Value))
                    {
                        return true;
                    }

                    // Offset loop with aliases:
                    if (serviceAlias == null)
                    {
                        break;
                    }

                    serviceName = serviceAlias;
                }
            }

            // Reached when the three lookups run out or a definition had neither a class nor an
            // alias; the out value is reset so callers never see a partial result.
            serviceClass = default;
            return false;
        }

        /// <summary>
        /// Resolves a Laravel service/binding to its class. Such service must exist in <see cref="ILaravelFramework.Services"/>.
        /// </summary>
        /// <param name="serviceName">Name of the service in the registry.</param>
        /// <param name="serviceClass">Resulting service class.</param>
        /// <param name="serviceAlias">Service alias defining this service.</param>
        /// <returns><c>true</c> in case the service definition is found, otherwise <c>false</c>.</returns>
        bool ILaravelFramework.TryResolveServiceDefinition(string serviceName, out QualifiedName serviceClass, out string serviceAlias)
        {
            // Precedence is the project's own Laravel framework, then references implementing
            // ILaravelFramework, then the PhpStorm meta fallback below; the first definition found
            // wins.
            ILaravelFramework framework = this._project.TryGetFramework<ILaravelFramework>();
            if (framework != null)
            {
                if (framework.TryResolveServiceDefinition(serviceName, out serviceClass, out serviceAlias))
                {
                    return true;
                }
            }

            foreach (var reference in this.References)
            {
                if (reference is ILaravelFramework laravel)
                {
                    if (laravel.TryResolveServiceDefinition(serviceName, out serviceClass, out serviceAlias))
                    {
                        return true;
                    }
                }
            }

            // Fallback used only when the meta provider also implements ICfgAnalysisExtension. It
            // asks that provider directly, bypassing this instance's re-entry guard, for the item
            // type of the Container contract indexed by the service name as a string literal.
            var meta = _project.TryGetFramework<IPhpStormMetaProvider>();
            if (meta is ICfgAnalysisExtension ext)
            {
                // minimal Analysis context helper
                var ctx = new TypeRefContext();
                var tmask = TypeRefMask.AnyType;

                // Can handle app('name') / app->make('name') with genuine container
                // namespace, through PhpStorm.meta.php records
                var graph = this.Graph;
                var type = graph[LaravelFrameworkExtensions.s_Illuminate_Contracts_Container_Container];
                if (ext.TryGetArrayItemType(ctx, graph, TypeContextExtensions.EmptyTypeContext, type, Renvilia.PHP.Syntax.Ast.StringLiteral.Create(default, serviceName), ref tmask))
                {
                    // Takes the first object type in the result that GetClass can actually
                    // resolve; unresolved types are skipped.
                    foreach (var typeref in ctx.GetObjectTypes(tmask))
                    {
                        if (GetClass(typeref.QualifiedName) != null)
                        {
                            serviceClass = typeref.QualifiedName;
                            serviceAlias = null;
                            return true;
                        }
                    }
                }

                // Any name containing a backslash, for example "App\Services\Mailer", is treated
                // as a fully qualified class name without checking that it exists. This check sits
                // inside the meta branch, so it is skipped when no such provider is present.
                if (serviceName.IndexOf('\\') >= 0)
                {
                    serviceClass = serviceName.MakeQualifiedName(fullyQualified: true);
                    serviceAlias = null;
                    return true;
                }
            }

            serviceClass = default;
            serviceAlias = null;
            return false;
        }

        /// <summary>
        /// List of registered services.
        /// </summary>
        IEnumerable<string> ILaravelFramework.Services => _project.Collect<ILaravelFramework, string>(p => p.Services);

        /// <summary>
        /// Gets laravel configuratio value usually defined by Laravel conf/* files.
        /// </summary>
        /// <param name="key">Config key usually <c>file.key</c></param>
        /// <param name="value">A registered expression.</param>
        bool ILaravelFramework.TryGetConfigValue(string key, out IExpression value)
        {
            // Project frameworks are asked before references, and the first source that returns a
            // value wins.
            var frameworks = _project.Frameworks;
            for (int i = 0; i < frameworks.Count; i++)
            {
                if (frameworks[i] is ILaravelFramework laravel && laravel.TryGetConfigValue(key, out value))
                {
                    return true;
                }
            }

            foreach (var reference in this.References)
            {
                if (reference is ILaravelFramework laravel && laravel.TryGetConfigValue(key, out value))
                {
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// List of registered configs.
        /// </summary>
        IEnumerable<string> ILaravelFramework.Configs => _project.Collect<ILaravelFramework, string>(p => p.Configs);

        /// <summary>
        /// List of registered paths.
        /// </summary>
        IEnumerable<LaravelPathData> ILaravelFramework.Paths => _project.Collect<ILaravelFramework, LaravelPathData>(p => p.Paths);

        /// <summary>
        /// Loads prepared model attributes from the <c>_ide_json.php</c>
        /// </summary>
        bool ILaravelFramework.TryGetModelAttributes(QualifiedName modelQN, out IReadOnlyList<(string column, string type)> attributes)
        {
            // Unlike TryGetConfigValue, this accumulates attributes from every framework and every
            // reference. The list stays null until the first hit and is sized from that first
            // result.
            List<(string, string)> items = null;

            var frameworks = _project.Frameworks;
            for (int i = 0; i < frameworks.Count; i++)
            {
                if (frameworks[i] is ILaravelFramework laravel && laravel.TryGetModelAttributes(modelQN, out var found))
                {
                    if (items == null)
                    {
                        items = new List<(string, string)>(found.Count);
                    }

                    items.AddRange(found);
                }
            }

            foreach (var reference in this.References)
            {
                if (reference is ILaravelFramework laravel && laravel.TryGetModelAttributes(modelQN, out var found))
                {
                    if (items == null)
                    {
                        items = new List<(string, string)>(found.Count);
                    }

                    items.AddRange(found);
                }
            }

            // Returns false when nothing matched and also when the matching sources only supplied
            // empty lists.
            if (items != null && items.Count > 0)
            {
                attributes = items;
                return true;
            }

            attributes = null;
            return false;
        }

        /// <summary>
        /// This combined view never accepts ide JSON content and always reports false.
        /// </summary>
        bool ILaravelFramework.AddIdeJson(string path, string content) => false;

        #endregion

        #region IBladeComponentsProvider

        /// <summary>
        /// Views, Components and LivewireViews are each gathered from the project's providers
        /// through Collect.
        /// </summary>
        IEnumerable<BladeComponentMeta> IBladeComponentsProvider.Views => _project.Collect<IBladeComponentsProvider, BladeComponentMeta>(p => p.Views);

        IEnumerable<BladeComponentMeta> IBladeComponentsProvider.Components => _project.Collect<IBladeComponentsProvider, BladeComponentMeta>(p => p.Components);

        IEnumerable<BladeComponentMeta> IBladeComponentsProvider.LivewireViews => _project.Collect<IBladeComponentsProvider, BladeComponentMeta>(p => p.LivewireViews);

        #endregion

        IReadOnlyList<IExpression> IExpectedArgumentsProvider.GetExpectedArguments(IRoutine currentRoutine, ITableFunction function, ExpectedArgumentPlace arg, IExpression firstArgument, ICallSiteContext binding)
        {
            // The pooled list goes back to the pool when the scope ends, so its contents are
            // copied with ToArray before leaving. An empty result returns the shared empty array
            // instead.
            using (var scope = ObjectPool.ListPool<IExpression>.Scoped(out var result))
            {
                var frameworks = _project.Frameworks;
                for (int i = 0; i < frameworks.Count; i++)
                {
                    // Every framework contributes, and results are concatenated in framework order
                    // with no de-duplication.
                    if (frameworks[i] is IExpectedArgumentsProvider eap)
                    {
                        var args = eap.GetExpectedArguments(currentRoutine, function, arg, firstArgument, binding);
                        if (args != null && args.Count > 0)
                        {
                            result.AddRange(args);
                        }
                    }
                }

                return result.Count == 0 ? EmptyArray<IExpression>.Instance : result.ToArray();
            }
        }

        void IExpectedArgumentsProvider.CollectBasePaths(IFileInfo currentFile, ISet<string> result, string basePathType)
        {
            // For include paths, adds the current file's directory and then either every project
            // folder that contains the file (compared case-insensitively) or the single project
            // directory when one is set. The file scheme is trimmed before adding.
            if (basePathType == "include")
            {
                result.Add(Path.GetDirectoryName(PathUtils.TrimFileScheme(currentFile.FileName)));

                if (_project is IProjectMultipleFolders container)
                {
                    for (int i = 0; i < container.FoldersCount; i++)
                    {
                        if (PathUtils.IsSubPath(container.GetFolder(i).ProjectDir.AsSpan(), currentFile.FileName.AsSpan(), out _, StringComparison.InvariantCultureIgnoreCase))
                        {
                            result.Add(PathUtils.TrimFileScheme(container.GetFolder(i).ProjectDir));
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(_project.ProjectDir))
                {
                    result.Add(PathUtils.TrimFileScheme(_project.ProjectDir));
                }
            }

            // Runs for every basePathType, including "include", so each framework can add its own
            // base paths to the same set.
            var frameworks = _project.Frameworks;
            for (int i = 0; i < frameworks.Count; i++)
            {
                (frameworks[i] as IExpectedArgumentsProvider)?.CollectBasePaths(currentFile, result, basePathType);
            }
        }

        /// <summary>
        /// Component data for a Blade unit is gathered from the project's Blade scope providers
        /// through Collect.
        /// </summary>
        IEnumerable<KeyValuePair<VariableName, QualifiedName?>> IBladeFileScopeProvider.GetCorrespondingComponentData(SourceUnit unit)
            => _project.Collect<IBladeFileScopeProvider, KeyValuePair<VariableName, QualifiedName?>>(blade => blade.GetCorrespondingComponentData(unit));
    }
}
