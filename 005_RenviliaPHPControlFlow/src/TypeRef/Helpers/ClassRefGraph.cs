using System;
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using QualifiedName = Renvilia.PHP.Syntax.QualifiedName;

namespace Renvilia.PHP.ControlFlow.TypeRef.Helpers
{
    /// <summary>
    /// Tree of classes and their interfaces and traits.
    /// </summary>
    public sealed class ClassRefGraph
    {
        private readonly ClassRefNode _root = new ClassRefNode(new QualifiedName(Name.EmptyBaseName)) { BaseTypes = ArrayUtils.Empty<ClassRefNode>(), };

        private readonly Dictionary<QualifiedName, ClassRefNode> _nodes;
        private readonly ITables _tables;
        int _tmpcolor = 0;

        /// <summary>
        /// Gets <see cref="ClassRefGraph"/> for given table context.
        /// </summary>
        public static ClassRefGraph Get(ITables tables)
        {
            if (tables is IClassRefGraphProvider provider) return provider.Graph;
            if (tables is IProject project) return Get(project.Tables);
            return new ClassRefGraph(tables);
        }

        internal ClassRefNode[] RootEdge { get; }

        internal ClassRefNode GetNodeForTableType(ITableType type)
        {
            if (type == null)
            {
                throw new NullReferenceException(nameof(type));
            }

            // The indexer creates and caches a node by name. When the table holds several
            // definitions under one name, only the one whose TypeInfo matches is returned
            // directly. Each other definition gets its own node in _refnodes, which is created
            // lazily.
            var node = this[type.QualifiedName];
            if (node.TypeInfo == type)
            {
                return node;
            }

            // NOTE: 1+ nodes per table type
            //       if we find nicer way to match type->node, we will have node.TypeInfo set to that node and won't need to cache nodes in `_refnodes`.

            if (_refnodes != null)
            {
                if (_refnodes.TryGetValue(type, out node)) // get cached node for given type
                {
                    return node;
                }
            }
            else
            {
                _refnodes = new Dictionary<ITableType, ClassRefNode>();
            }

            // a new node with defined base types edges for this type:
            _refnodes[type] = node = new(type.QualifiedName); // redefinition of the type reference, add a new node
            this.InitNode(node, type);

            //
            return node;
        }

        private Dictionary<ITableType, ClassRefNode>? _refnodes;   // additional mapping of specific exact node types to a node

        /// <summary>
        /// Gets table context.
        /// </summary>
        public ITables Tables => _tables;

        internal ITypeInheritanceGraph SubTypes => _tables as ITypeInheritanceGraph ?? EmptyTypeInheritanceGraph.Instance;

        sealed class EmptyTypeInheritanceGraph : ITypeInheritanceGraph
        {
            private EmptyTypeInheritanceGraph() { }

            public ITableType[] GetSubTypes(QualifiedName tname) => EmptyArray<ITableType>.Instance;

            public ITableType[] GetTraitUsers(QualifiedName tname) => EmptyArray<ITableType>.Instance;

            public static readonly ITypeInheritanceGraph Instance = new EmptyTypeInheritanceGraph();
        }

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        /// <param name="tables">Type tables.</param>
        public ClassRefGraph(ITables tables)
        {
            _tables = tables ?? throw new ArgumentNullException(nameof(tables));
            _nodes = new Dictionary<QualifiedName, ClassRefNode>()
            {
                { _root.QualifiedName, _root },
            };
            RootEdge = new ClassRefNode[] { _root, };
        }

        /// <summary>
        /// Initializes the instance and populates it with some nodes.
        /// </summary>
        /// <param name="tables">Type tables.</param>
        /// <param name="qnames">Initial nodes.</param>
        public ClassRefGraph(ITables tables, IEnumerable<QualifiedName> qnames)
            : this(tables)
        {
            AddNodes(qnames);
        }
        
        private void AddNodes(IEnumerable<QualifiedName> qnames)
        {
            if (qnames == null) throw new ArgumentNullException();

            foreach (var qname in qnames) AddNodeVoid(qname);
        }

        private ClassRefNode TryGetNode(QualifiedName qname)
        {
            _nodes.TryGetValue(qname, out var node);
            return node;
        }

        private ClassRefNode AddNode(QualifiedName qname)
        {
            if (!_nodes.TryGetValue(qname, out var node))
            {
                node = AddNodeInternal(qname, _tables.GetClass(qname));
            }

            return node;
        }

        private ClassRefNode CreateUnknownNode(QualifiedName qname)
        {
            return new ClassRefNode(qname) { BaseTypes = this.RootEdge };
        }

        ClassRefNode AddNodeInternal(QualifiedName qname, ITableType? tinfo)
        {
            ClassRefNode node;
            if (tinfo == null)
            {
                // A name the tables do not know still gets a node, with the root as its only base,
                // so lookups never return null and repeated lookups reuse the same node.
                _nodes[qname] = node = this.CreateUnknownNode(qname);
            }
            else
            {

                if (tinfo.QualifiedName == qname)
                {
                    _nodes[qname] = node = new ClassRefNode(qname);
                    InitNode(node, tinfo);
                }
                else /* struct<SomeClass<T>, X>, struct<SomeClass<TSelf>, X> */
                {
                    // A placeholder goes into the table first so that resolving the real type
                    // cannot recurse forever through this name. It is then overwritten by the node
                    // for the real type.
                    _nodes[qname] = CreateUnknownNode(qname);
                    _nodes[qname] = node = this[tinfo];    // node for real node
                }
            }

            //
            return node;
        }

        private void InitNode(ClassRefNode node, ITableType? info)
        {
            var result = ListPool<ClassRefNode>.Allocate();
            if (info != null)
            {
                var newcolor = GetNewColor();
                node.TypeInfo = info;
                node.Tag = newcolor;

                if (info is MergedClass merged)
                {
                    var nodes = merged.Nodes;
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        ResolveBaseTypes(result, nodes[i], node, newcolor);
                    }
                }
                else
                {
                    ResolveBaseTypes(result, info, node, newcolor);
                }
            }

            // A type with no resolved bases, or with no type info at all, points at the shared
            // root. Base-type walks stop at the root without ever yielding it.
            node.BaseTypes = result.Count != 0 ? result.ToArray() : this.RootEdge;
            ListPool<ClassRefNode>.Free(result);
        }

        void ResolveBaseTypes(List<ClassRefNode> result, ITableType info, ClassRefNode node, int tag)
        {
            TypeRefContext newnodes = null;
            foreach (var tref in TypeHelpers.EnumerateExtends(info))
            {
                // The same node is passed as both context arguments to Create, so base references
                // are resolved relative to the type that declares them.
                var bnode = this.Create(info, ref newnodes, tref, node, node);
                // Tagging the original node with the node's color drops duplicate bases, including
                // one listed by several parts of a merged class. It also drops a base that
                // resolves back to the node itself, because that node already carries the tag.
                if (bnode.OriginalNode.Tag != tag)
                {
                    bnode.OriginalNode.Tag = tag;
                    result.Add(bnode);
                }
            }
        }

        /// <summary>
        /// Gets <see cref="ClassRefNode"/> by <see cref="QualifiedName"/>.
        /// </summary>
        public ClassRefNode this[QualifiedName qname]
        {
            get => AddNode(qname);
        }

        /// <summary>
        /// Gets <see cref="ClassRefNode"/> by given <see cref="ITableType"/>.
        /// </summary>
        public ClassRefNode this[ITableType type]
        {
            get => GetNodeForTableType(type);
        }

        /// <summary>
        /// Gets base types of given node, including itself.
        /// </summary>
        public BaseTypesEnumerable GetBaseTypes(QualifiedName qname) => GetBaseTypes(AddNode(qname));

        /// <summary>
        /// Gets base types of given node, including itself.
        /// </summary>
        public BaseTypesEnumerable GetBaseTypes(ClassRefNode node) => GetBaseTypes(node, GetNewColor());

        internal BaseTypesEnumerable GetBaseTypes(ClassRefNode node, int color) => new BaseTypesEnumerable(node, color);

        /// <summary>
        /// Ensures the class <paramref name="self"/> can be used as the type <paramref name="type"/>.
        /// </summary>
        /// <param name="self">Self qualified name.</param>
        /// <param name="type">Requested type name. Can be instance of a class or an interface.</param>
        /// <returns>Indication whether <paramref name="self"/> is assignable to <paramref name="type"/>.</returns>
        public bool IsAssignableFrom(QualifiedName self, QualifiedName type)
        {
            if (self.IsEmpty() || type.IsEmpty()) return false; // incomparable
            if (self == type) return true;

            return IsAssignableFrom(self, AddNode(type));
        }

        /// <summary>
        /// Ensures the class <paramref name="self"/> can be used as the type <paramref name="node"/>.
        /// </summary>
        /// <remarks>Indication whether <paramref name="self"/> is assignable to <paramref name="node"/>.</remarks>
        public bool IsAssignableFrom(QualifiedName self, ClassRefNode node)
        {
            if (node.QualifiedName == self)
            {
                return true;
            }

            var candidate = AddNode(self);

            //
            var enm = this.GetBaseTypes(node).GetEnumerator();
            try
            {
                // The enumerator starts already positioned on the node itself, so Current is
                // checked before the first MoveNext. This makes the node count as its own base
                // type.
                do
                {
                    if (enm.Current.QualifiedName == candidate.QualifiedName)
                    {
                        return true;
                    }
                } while (enm.MoveNext());
            }
            finally
            {
                enm.Dispose();
            }

            return false;
        }

        bool IsColored(TypeRefContext.TypeRefEnumerable selfs, int colored)
        {
            foreach (var self in selfs)
            {
                var cand = this.AddNode(self.QualifiedName);
                // A self matches if it or its original node was colored from the types. A trait
                // also matches through any class that uses it.
                if (cand.Tag == colored || cand.OriginalNode.Tag == colored)
                {
                    return true;
                }

                if (cand.IsTrait)
                {
                    var users = cand.GetTraitUsers(this);
                    for (int i = 0; i < users.Length; i++)
                    {
                        if (this.AddNode(users[i].QualifiedName).Tag == colored)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public bool? IsAssignableFrom(TypeRefContext.TypeRefEnumerable selfs, TypeRefContext.TypeRefEnumerable types, bool checkSubTypes = false)
        {
            if (types.IsEmpty)
            {
                return false;
            }

            // Colorize tree starting at {types}:
            var newcolor = GetNewColor();
            bool unknown = false;

            foreach (var type in types)
            {
                var cand = this.AddNode(type.QualifiedName);
                // A candidate already colored by an earlier type in this call has had its bases
                // walked, so it is skipped.
                if (cand.Tag != newcolor)
                {
                    // Lazy evaluate node's base types:
                    this.ColorizeBaseTypes(cand, newcolor, out var cunknown);
                    // An unknown base anywhere, or a missing type, turns a plain "no" into null,
                    // which means the answer is undetermined.
                    unknown |= cunknown || !cand.Exists;
                }
            }

            // indicate success
            if (this.IsColored(selfs, newcolor))
            {
                return true;
            }

            if (checkSubTypes)
            {
                int notcolored = 0;

                // Colorize (also) all the classes that implement or use the types
                foreach (var type in types)
                {
                    var cand = this.AddNode(type.QualifiedName);
                    var subtypes = cand.IsTrait ? cand.GetTraitUsers(this) : cand.GetSubTypes(this);

                    for (int i = 0; i < subtypes.Length; i++)
                    {
                        var node = this.AddNode(subtypes[i].QualifiedName);
                        if (node.Tag != newcolor)
                        {
                            this.ColorizeBaseTypes(node, newcolor, out var cunknown);
                            // Self is only checked again when subtypes added new color. The
                            // earlier check already failed for the color that existed then.
                            notcolored++;
                        }
                    }
                }

                // indicate success as well?
                if (notcolored != 0)
                {
                    if (this.IsColored(selfs, newcolor))
                    {
                        return true;
                    }
                }
            }

            // The unknown flag covers only the types' own hierarchies. Subtype walks do not affect
            // it.
            return unknown ? null /*?*/: false;
        }

        enum WalkCallbackResult
        {
            Continue = 0,
            NodeFound = 1,
            SkipBaseTypes = 2,
        }

        static ClassRefNode WalkThroughBase(ClassRefNode node, Func<ClassRefNode, WalkCallbackResult> callback)
        {
            var queue = new Queue<ClassRefNode>(4);
            queue.Enqueue(node);

            return WalkThroughBase(queue, callback);
        }

        static ClassRefNode WalkThroughBase(Queue<ClassRefNode> queue, Func<ClassRefNode, WalkCallbackResult> callback)
        {
            while (queue.Count != 0)
            {
                var x = queue.Dequeue();
                var r = callback(x);

                if (r == WalkCallbackResult.NodeFound)
                {
                    return x;
                }
                else if (r != WalkCallbackResult.SkipBaseTypes)
                {
                    foreach (var btref in x.BaseTypes)
                    {
                        queue.Enqueue(btref);
                    }
                }
            }

            return null;
        }

        private void ColorizeBaseTypes(ClassRefNode node, int color, out bool unknown)
        {
            unknown = false;
            foreach (var x in GetBaseTypes(node, color))
            {
                unknown |= !x.Exists;
            }
        }

        /// <summary>
        /// Ensures the class <paramref name="self"/> is direct sub-class of <paramref name="type"/>.
        /// </summary>
        /// <param name="self">Self qualified name.</param>
        /// <param name="type">Base class qualified name.</param>
        /// <returns>Indication whether <paramref name="self"/> is direct sub-class of <paramref name="type"/>.</returns>
        public bool IsSubclassOf(QualifiedName self, QualifiedName type)
        {
            // incomparable?
            if (self.IsEmpty() || type.IsEmpty() || self == type)
            {
                return false;
            }

            //
            var from = this.AddNode(self);
            // Interfaces and unknown classes never have a direct base class. The same holds for an
            // existing target that is an interface or unknown.
            if (!from.Exists || from.IsInterface)    // from={interface}
            {
                return false;
            }

            // An unregistered target stays null. The walk then goes up the whole chain and only
            // returns false, unless the cycle check fires first.
            var to = this.TryGetNode(type);
            if (to != null && (!to.Exists || to.IsInterface))
            {
                return false; // to={interface}
            }

            // {from} extends {to}
            var newcolor = GetNewColor();

            do
            {
                // Every class visited is tagged before moving on, so reaching a tagged one means
                // the extends chain loops.
                if (from.Tag == newcolor)
                {
                    // cycle detected: type:"self extends x extends self"
                    return false;
                }

                if (to == from)   // NOTE: if {to} is null, we walk up through entire inheritance path
                {
                    return true;
                }

                from.Tag = newcolor;

                from = from.BaseClass;
            } while (from != null);

            // NOTE: We don't care whether the class extends interfaces

            //
            return false;
        }

        /// <summary>
        /// Set new unique color to nodes.
        /// </summary>
        internal int GetNewColor() => ++_tmpcolor;

        /// <summary>
        /// Gets base class of given type. Can be <c>null</c>.
        /// </summary>
        /// <param name="type">Type of an instance, including nulls.</param>
        /// <returns>Class base class defintion, or <c>null</c> if the class does not have a base type.</returns>
        public ClassRefNode? GetBaseClass(QualifiedName type)
        {
            if (type.IsEmpty()) return null;
            var node = this.AddNode(type);
            return node.BaseClass;
        }

        /// <summary>
        /// Provides nodes that can assigned to given set of nodes.
        /// </summary>
        /// <param name="nodes">Set of class nodes.</param>
        /// <param name="includemixins">Enables visiting nodes included from mixins.</param>
        public IEnumerable<MixinClassRefNode> GetAssignableFrom(IReadOnlyList<ClassRefNode> nodes, bool includemixins = false)
        {
            if (nodes == null) throw new ArgumentNullException(nameof(nodes));

            //
            var result = new Dictionary<ClassRefNode, MixinClassRefNode>();
            using var resultOrderScope = ListPool<ClassRefNode>.Scoped(out var resultOrder);

            //
            using (var visitorScope = ListPool<MixinClassRefNode>.Scoped(out var visitor))
            {
                // initial visitor that do not update any mixin info
                for (int i = 0; i < nodes.Count; i++)
                {
                    visitor.Add(nodes[i]);
                }

                // limit the number of visited nodes and results
                for (int i = 0; i < visitor.Count && i < 16 && result.Count < 128; i++)
                {
                    var current = visitor[i];
                    var enumerator = GetBaseTypes(current.ClassRefNode).GetEnumerator();
                    do
                    {
                        if (enumerator.Current == null) break;   // ignore unknown type

                        //
                        var newnode = new MixinClassRefNode(enumerator.Current, current.MixinFlags);

                        //
                        var node = enumerator.Current.OriginalNode; // use original node to find a real node and its node context

                        //
                        if (result.TryGetValue(node, out var noderesult))
                        {
                            // shortcut that prevents visiting whole graph twice with different flags
                            // there is only a chance new information to come from mixins
                            var requriedFlags = current.MixinFlags & MixinFlags.CompleteMask; // full scan of the hierarchy of nested mixins is applied
                            if ((noderesult.MixinFlags & requriedFlags) == requriedFlags)
                            {
                                // PERF: skip visiting via current node
                                // all possibly new mixin flags were already observed through alternate paths (this[node], node'[node'])
                                continue;
                            }

                            // accumulate mixin information, then continue visiting mixins if required
                            newnode = newnode.With(noderesult.MixinFlags);
                        }
                        else
                        {
                            resultOrder.Add(node);
                        }

                        // Results are keyed by the original node, so the same class reached
                        // through different wrappers is stored once. resultOrder keeps the order
                        // in which each class was first seen.
                        result[node] = newnode;

                        // now visit mixins:
                        if (includemixins)
                        {
                            if (enumerator.Current.TypeInfo is IClassWithMixins withmixins)
                            {
                                // Mixins are added to the visitor list that is being iterated.
                                // They are processed later in this loop, within the same limits.
                                withmixins.CollectMixins(visitor, this, enumerator.Current, current.ClassRefNode, current.MixinFlags);
                            }
                        }

                    } while (enumerator.MoveNext());

                    enumerator.Dispose();
                }

                //
                var finalresult = new MixinClassRefNode[resultOrder.Count];
                // The result is copied into an array before the pooled lists go back to the pool
                // at the end of the using scopes.
                for (int i = 0; i < finalresult.Length; i++)
                {
                    finalresult[i] = result[resultOrder[i]];
                }

                return finalresult;
            }
        }

        

        /// <summary>
        /// Provides nodes that can assigned to given set of nodes.
        /// </summary>
        /// <param name="qnames">Set of class nodes.</param>
        public IEnumerable<MixinClassRefNode> GetAssignableFrom(IReadOnlyList<QualifiedName> qnames, bool includemixins = false)
        {
            if (qnames == null) throw new ArgumentNullException(nameof(qnames));

            //
            var nodes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(qnames, qname => this[qname]));

            //
            return this.GetAssignableFrom(nodes, includemixins);
        }

        void AddNodeVoid(QualifiedName qname) => AddNode(qname);

        public struct BaseTypesEnumerator : IDisposable
        {
            readonly int _tag;
            ClassRefNode _current;
            Queue<ClassRefNode> _todo;

            public ClassRefNode Current => _current;

            public BaseTypesEnumerator(ClassRefNode start, int newcolor)
            {
                _current = start;
                _tag = newcolor;
                _todo = null;

                if (start != null)
                {
                    // A start whose original node already carries this color was reached earlier
                    // in the same walk. Current becomes null, so the caller's do/while loops see
                    // null first and MoveNext returns false at once.
                    if (start.OriginalNode.Tag == newcolor)
                    {
                        // PERF: the whole hierarchy was visited already - {start} is an leaf
                        // NOTE: we still need to visit the node itself - it gets cleared and skipped on MoveNext()
                        start.Tag = newcolor;
                        _current = null;
                    }
                    else
                    {
                        start.Tag = start.OriginalNode.Tag = newcolor;
                    }
                }
            }

            public bool MoveNext()
            {
                if (_current != null)
                {
                    var bt = _current.BaseTypes;

                    // most usual, PERF: // quick callstack: {if,_todo?,nodes,if,else,enumerables}
                    if (bt.Length == 1 && (_todo == null || _todo.Count == 0))
                    {
                        var x = bt[0];
                        // Only one base and nothing queued, so the walk moves straight to that
                        // base without touching the pool. The root and nodes already colored in
                        // this walk end the enumeration.
                        if (x.OriginalNode.Tag != _tag && !x.IsRoot)  // ignore nodes already visited with _this_ enumerator && root node
                        {
                            _current = x;
                            _current.Tag = _current.OriginalNode.Tag = _tag;
                            return true;
                        }
                        else
                        {
                            _current = null;
                            return false;
                        }
                    }

                    // 
                    for (int i = 0; i < bt.Length; i++)
                    {
                        var x = bt[i];

                        // Bases are filtered once when queued and again when dequeued, because
                        // another path may color a queued node before it comes out.
                        if (x.OriginalNode.Tag != _tag && !x.IsRoot)  // ignore nodes already visited with _this_ enumerator && root node
                        {
                            if (_todo == null)
                            {
                                _todo = QueuePool<ClassRefNode>.Allocate();
                            }
                            _todo.Enqueue(x);
                        }
                    }

                    if (this._todo != null)
                    {
                        while (_todo.Count != 0)
                        {
                            _current = _todo.Dequeue();
                            if (_current.OriginalNode.Tag != _tag)
                            {
                                _current.Tag = _current.OriginalNode.Tag = _tag;
                                return true;
                            }
                        }
                    }

                    _current = null;  // VISITED
                }

                return false;
            }

            public void Dispose()
            {
                // The queue is taken from a pool only when a node has several bases. Dispose must
                // run even if enumeration stops early, or the queue never goes back to the pool.
                QueuePool<ClassRefNode>.Free(ref _todo);
            }
        }

        /// <summary>
        /// Enumerable over unique nodes from base types.
        /// Ensures uniqueness of class references.
        /// </summary>
        public struct BaseTypesEnumerable
        {
            readonly ClassRefNode? _start;
            readonly int _newcolor;

            internal BaseTypesEnumerable(ClassRefNode start, int newcolor)
            {
                _start = start;
                _newcolor = newcolor;
            }

            /// <summary>Gets enumerator that walks all base types in given context.</summary>
            public BaseTypesEnumerator GetEnumerator() => new BaseTypesEnumerator(_start, _newcolor);

            public IEnumerable<TNode> Select<TNode>(Func<ClassRefNode, TNode> func)
            {
                var enm = this.GetEnumerator();
                try
                {
                    while (enm.MoveNext())
                    {
                        yield return func(enm.Current);
                    }
                }
                finally
                {
                    enm.Dispose();
                }
            }

            public IEnumerable<TNode> SelectTypeInfo<TNode>() where TNode : ITableType
            {
                var enm = GetEnumerator();
                try
                {
                    while (enm.MoveNext())
                    {
                        var tinfo = enm.Current.TypeInfo;
                        if (tinfo is TNode x) yield return x;
                    }
                }
                finally
                {
                    enm.Dispose();
                }
            }
        }
    }
}
