/*
 * Builds the code-completion list for a PHP element being typed. It parses the element name and
 * picks how to match candidate nodes: namespace segments only, names under a fully qualified or
 * relative namespace, or every visible symbol. It then fills a pooled NodeItem array that the
 * class exposes as a read-only list. Candidate nodes are scanned in parallel through
 * ParallelCollect.Invoke, which writes items into _array from slot 0, and namespace suggestions
 * gathered meanwhile in concurrent dictionaries are appended afterwards by Add. Duplicates are
 * removed under a chosen policy, excluded display texts are dropped, and the list is optionally
 * sorted.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Renvilia.PHP.CodeSense.Collections;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.CodeSense.Tables;
using Renvilia.PHP.CodeSense.Tables.Implementation;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Utilities;

using CompletionUsage = Renvilia.PHP.CodeSense.Parser.NodeUsage;
namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
    /// <summary>
    /// List associating PHP language nodes with their display text representation.
    /// </summary>
    public sealed class NodeCompletionList : IReadOnlyList<NodeItem>
    {
        /// <summary>
        /// Bumped by Clear and by each PopulateNodes call; PopulateNodes compares it at the end to
        /// detect an interleaved change, and returns the value it set.
        /// </summary>
        private int _version;
        /// <summary>
        /// Number of valid items at the front of _array; slots past it are stale or cleared.
        /// </summary>
        private int _count;

        /// <summary>
        /// Gets the node item at the given index.
        /// </summary>
        NodeItem IReadOnlyList<NodeItem>.this[int index] => _array[index];
        int IReadOnlyCollection<NodeItem>.Count => _count;

        /// <summary>
        /// Enumerates through Nodes, so only the first _count items are visited.
        /// </summary>
        IEnumerator<NodeItem> IEnumerable<NodeItem>.GetEnumerator() => Nodes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Nodes.GetEnumerator();

        /// <summary>
        /// Wraps the current array without copying; a segment taken before _array is replaced keeps
        /// pointing at the old array.
        /// </summary>
        public IReadOnlyList<NodeItem> Nodes => new ArraySegment<NodeItem>(_array, 0, _count);

        /// <summary>
        /// Rented length can exceed 64, so _array.Length is capacity, never the item count.
        /// </summary>
        private NodeItem[] _array = ArrayPool<NodeItem>.Shared.Rent(64);

        /// <summary>
        /// Whether the namespace contains a qualified name.
        /// </summary>
        private static bool IsInNamespace(Name[] prefix, QualifiedName name)
        {
            // Prefix test: each prefix segment must equal the name's namespace segment at the same
            // position. With prefix [App] and App\Models\User (namespaces [App, Models]) it
            // returns true; an empty prefix matches every name.
            if (name.Namespaces.Length < prefix.Length)
            {
                return false;
            }

            for (int i = 0; i < prefix.Length; i++)
            {
                if (prefix[i] != name.Namespaces[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static Name[] ResolveNamespace(Name[] prefix, NamingContext naming)
        {
            // A leading "namespace" segment means relative to the current namespace: current [App]
            // and prefix [namespace, Models] give [App, Models]. Without a current namespace the
            // keyword is simply dropped.
            if (prefix.Length != 0 && prefix[0].Value == "namespace")
            {
                Name[] current = naming?.CurrentNamespace.HasValue == true ? naming.CurrentNamespace.Value.Namespaces : Name.EmptyNames;
                Name[] resolved = new Name[current.Length + prefix.Length - 1];
                Array.Copy(current, resolved, current.Length);
                Array.Copy(prefix, 1, resolved, current.Length, prefix.Length - 1);
                prefix = resolved;
            }

            return prefix;
        }

        public void Clear()
        {
            // Bumping the version makes a PopulateNodes running at the same time throw instead of
            // returning a mixed list.
            Interlocked.Increment(ref _version);
            Array.Clear(_array, 0, _count);
            _count = 0;
        }

        private void Add(NodeItem item)
        {
            // A ref local, so assigning the grown array below replaces _array itself.
            ref NodeItem[] array = ref _array;
            if (_count == array.Length)
            {
                // Doubles through the pool and hands the old array back after copying the existing
                // items.
                NodeItem[] grown = ArrayPool<NodeItem>.Shared.Rent(array.Length * 2);
                Array.Copy(array, grown, array.Length);
                ArrayPool<NodeItem>.Shared.Return(array);
                array = grown;
            }
            array[_count++] = item;
        }

        private void Except(HashSet<string> excluded)
        {
            if (excluded != null && excluded.Count != 0)
            {
                // Removes by moving the last item into the hole, so order is not kept; going
                // backwards means the moved item was already checked. Example: [a, b, c] excluding
                // a gives [c, b].
                for (int i = _count - 1; i >= 0; i--)
                {
                    if (excluded.Contains(_array[i].DisplayText))
                    {
                        _array[i] = _array[--_count];
                    }
                }
            }
        }

        public int PopulateNodes(IEnumerable<INode> nodes, ICodeSenseNodeInfo ctx, NodeCompletionList.DuplicityHandling duplicityHandling, bool sort = false)
        {
            if (nodes == null)
            {
                throw new ArgumentNullException("nodes");
            }
            if (ctx == null)
            {
                throw new ArgumentNullException("ctx");
            }
            // The typed element name decides the strategy below; its namespace segments become the
            // prefix to match.
            QualifiedName name = QualifiedName.Parse(ctx.ElementName, false);
            int version = Interlocked.Increment(ref _version);
            // Remembered so that, if the new list is shorter and uses the same array, the leftover
            // tail can be cleared at the end.
            int oldCount = _count;
            NodeItem[] oldArray = _array;
            // Reset before filling: the parallel collectors write from slot 0 and Add appends
            // after them.
            _count = 0;
            // Exactly the UsageClassConstant and UsageUse bits outside a type declaration: only
            // namespace segments are offered.
            if (ctx.Usage == (CompletionUsage.UsageClassConstant | CompletionUsage.UsageUse) && !ctx.Context.IsInTypeDeclaration)
            {
                PopulateNamespaces(nodes, ctx, name.Namespaces);
            }
            else if (name.IsFullyQualifiedName)
            {
                // A fully qualified name: matching starts from the global root.
                PopulateNamespacedNodes(nodes, ctx, name.Namespaces, true);
            }
            else if (name.Namespaces.Length != 0)
            {
                // A relative name such as Models\Us: matched under the current namespace or an
                // alias.
                PopulateNamespacedNodes(nodes, ctx, name.Namespaces, false);
            }
            else if (ctx.Usage == CompletionUsage.UsageType && !ctx.Context.IsInTypeDeclaration)
            {
                // The three remaining cases all list every visible symbol in the same way.
                PopulateDefault(nodes, ctx);
            }
            else if ((ctx.Usage & CompletionUsage.UsageNamespace) == CompletionUsage.UsageNamespace)
            {
                PopulateDefault(nodes, ctx);
            }
            else
            {
                PopulateDefault(nodes, ctx);
            }

            // Order matters: duplicates go first, then excluded texts, then the optional sort.
            RemoveDuplicities(duplicityHandling);
            FinalizeList(ctx, sort);
            // Another Clear or PopulateNodes bumped the version while this one ran.
            if (version != _version)
            {
                throw new InvalidOperationException("Collection was modified by a different thread");
            }
            if (oldArray == _array && oldCount > _count)
            {
                // Clears the slots the previous fill used beyond the new count, so dropped items
                // are not kept alive by the array.
                Array.Clear(oldArray, _count, Math.Min(oldCount, oldArray.Length) - _count);
            }
            return version;
        }

        private void PopulateNamespaces(IEnumerable<INode> nodes, ICodeSenseNodeInfo ctx, Name[] prefix)
        {
            ConcurrentDictionary<Name, bool> rootnamespaces = new ConcurrentDictionary<Name, bool>();
            // The body never reports items, so this returns 0 and only the namespace segments
            // added below end up in the list.
            _count = ParallelCollect.Invoke(nodes, ref _array, (INode n, long index, Action<NodeItem> add) =>
            {
                if (n is INodeWithQualifiedName t)
                {
                    QualifiedName qn = t.QualifiedName;
                    if (qn.Namespaces.Length > prefix.Length && IsInNamespace(prefix, qn))
                    {
                        // The dictionary acts as a concurrent set: with prefix [App], nodes
                        // App\Models\User and App\Http\Kernel yield Models and Http once each.
                        rootnamespaces[qn.Namespaces[prefix.Length]] = true;
                    }
                }
            });
            foreach (Name ns in rootnamespaces.Keys)
            {
                Add(new NodeItem(ns.Value, new NamespaceNode(new QualifiedName(ns)), NodeItem.Flags.None));
            }
        }

        private void PopulateNamespacedNodes(IEnumerable<INode> nodes, ICodeSenseNodeInfo ctx, Name[] prefix, bool fullyQualified)
        {
            // Falls back to an empty naming context, so naming is never null below.
            NamingContext naming = ctx.Context.Naming ?? new NamingContext(default(QualifiedName?));
            Name[] currentns = (naming.CurrentNamespace.GetValueOrDefault().Namespaces) ?? Name.EmptyNames;
            ConcurrentDictionary<Name, bool> rootnamespaces = new ConcurrentDictionary<Name, bool>();
            if (fullyQualified)
            {
                _count = ParallelCollect.Invoke(nodes, ref _array, (INode n, long index, Action<NodeItem> add) =>
                {
                    NodeKind node_kind = n.Kind;
                    // Only node kinds that map to an alias kind are candidates.
                    if (NodeItemExtensions.TryGetAliasKind(node_kind, out var aliaskind))
                    {
                        if (n is INodeWithQualifiedName t)
                        {
                            QualifiedName qn = t.QualifiedName;
                            // Function nodes whose simple name is in s_cannotBeFqn are left out of
                            // fully qualified completion.
                            if (aliaskind == AliasKind.Function && qn.IsSimpleName && s_cannotBeFqn.Contains(qn.Name))
                            {
                                return;
                            }
                            if (IsInNamespace(prefix, qn))
                            {
                                if (qn.Namespaces.Length > prefix.Length)
                                {
                                    rootnamespaces[qn.Namespaces[prefix.Length]] = true;
                                }
                                // Every node under the prefix is added by its short name, whatever
                                // its depth; deeper ones also contribute their next namespace
                                // segment.
                                add.Invoke(new NodeItem(qn.Name.Value, n, NodeItem.Flags.FullyQualify));
                            }
                        }
                    }
                });
            }
            else
            {
                // Without the keyword the prefix is appended to the current namespace: current
                // [App] with typed Models\ gives [App, Models].
                Name[] currentns_prefix = prefix[0].Equals("namespace") ? ResolveNamespace(prefix, naming) : ArrayUtils.Concat(currentns, prefix);
                _count = ParallelCollect.Invoke(nodes, ref _array, (INode n, long index, Action<NodeItem> add) =>
                {
                    NodeKind node_kind = n.Kind;
                    if (NodeItemExtensions.TryGetAliasKind(node_kind, out AliasKind aliaskind))
                    {
                        if (n is INodeWithQualifiedName t)
                        {
                            QualifiedName qn = t.QualifiedName;
                            Name[] ns_prefix = currentns_prefix;
                            NodeItem.Flags flags = NodeItem.Flags.None;
                            // If the first typed segment is an alias of this node's kind, it is
                            // swapped for the alias target: with use Foo\Bar as B, typing B\X
                            // matches under [Foo, Bar, X]. The lookup runs per node because the
                            // alias kind depends on the node.
                            if (naming.TryGetAlias(prefix[0], aliaskind, out var aliased_ns))
                            {
                                ns_prefix = EnumerationUtils.Concat(aliased_ns.Namespaces.AsSpan(), aliased_ns.Name, prefix.AsSpan(1));
                                flags |= NodeItem.Flags.IsAliased;
                            }
                            if (IsInNamespace(ns_prefix, qn))
                            {
                                // Only nodes directly inside the resolved namespace are offered by
                                // name; deeper nodes offer their next segment instead.
                                if (qn.Namespaces.Length == ns_prefix.Length)
                                {
                                    add.Invoke(new NodeItem(qn.Name.Value, n, flags));
                                }
                                else
                                {
                                    rootnamespaces[qn.Namespaces[ns_prefix.Length]] = true;
                                }
                            }
                        }
                    }
                });
            }
            if (rootnamespaces.Count != 0)
            {
                // Namespace items go after the collected nodes, appended through Add once the
                // parallel pass has finished.
                foreach (Name ns in rootnamespaces.Keys)
                {
                    Add(new NodeItem(ns.Value, new NamespaceNode(new QualifiedName(ns)), NodeItem.Flags.None));
                }
            }
        }

        private readonly static HashSet<Name> s_cannotBeFqn = new HashSet<Name>()
        {
            new Name("require"),
            new Name("require_once"),
            new Name("include"),
            new Name("include_once"),
        };

        private void PopulateDefault(IEnumerable<INode> nodes, ICodeSenseNodeInfo ctx)
        {
            NamingContext naming = ctx.Context.Naming ?? new NamingContext(default(QualifiedName?));
            ConcurrentDictionary<Name, bool> namespaces = new ConcurrentDictionary<Name, bool>();
            ConcurrentDictionary<Name, bool> namespaces_from_aliases = new ConcurrentDictionary<Name, bool>();
            Name[] currentns = naming.CurrentNamespace.GetValueOrDefault().Namespaces ?? Name.EmptyNames;
            NamingContextLookup naminglookup = NamingContextLookup.Create(naming);
            // Aliases are seeded as namespace suggestions only when the usage has no keyword or
            // constant bits and is either not a type usage or sits in a type declaration.
            if (naming.Aliases != null && naming.Aliases.Count != 0 && (ctx.Usage & CompletionUsage.KeywordOrConstant) == CompletionUsage.None && ((ctx.Usage & CompletionUsage.UsageType) == CompletionUsage.None || ctx.Context.IsInTypeDeclaration))
            {
                foreach (Alias item in naming.Aliases.Keys)
                {
                    namespaces_from_aliases[item.Name] = true;
                }
            }
            _count = ParallelCollect.Invoke(nodes, ref _array, (INode n, long index, Action<NodeItem> add) =>
            {
                NodeKind node_kind = n.Kind;
                NodeItem.Flags flags = NodeItem.Flags.None;
                string text;
                // The branches are tried in this order, so a kind with several bits set gets the
                // text of the first match; kinds matching none are skipped.
                if ((node_kind & NodeKind.AnyNamespaceMember) != NodeKind.None)
                {
                    // Variable-like namespace members get a leading $ only when completing
                    // parameters or parameter types.
                    if ((node_kind & NodeKind.VariableLike) != NodeKind.None && (ctx.Usage == CompletionUsage.UsageParameters || ctx.Usage == CompletionUsage.UsageFunctionParameterType))
                    {
                        text = "$" + n.Name;
                    }
                    else
                    {
                        text = n.Name;
                    }
                }
                else if ((node_kind & NodeKind.SymbolName) != NodeKind.None)
                {
                    QualifiedName qn = ((INodeWithQualifiedName)n).QualifiedName;
                    text = qn.Name.Value;
                    // Records the next segment of names nested below the current namespace: in
                    // namespace App, App\Models\User adds Models.
                    if (qn.Namespaces.Length > currentns.Length && IsInNamespace(currentns, qn))
                    {
                        namespaces[qn.Namespaces[currentns.Length]] = true;
                    }
                    // When an alias points at this symbol, the alias name is offered and removed
                    // from the alias namespace suggestions. If the alias equals the short name,
                    // the plain item would repeat it and is skipped; otherwise both are added.
                    if (NodeItemExtensions.TryGetAliasKind(node_kind, out var aliaskind) && naminglookup.HasAlias(aliaskind, qn, out Name id))
                    {
                        flags |= NodeItem.Flags.IsAliased;
                        add.Invoke(new NodeItem(id.Value, n, flags));
                        namespaces_from_aliases.TryRemove(id, out _);
                        if (qn.Name.Equals(id))
                        {
                            return;
                        }
                    }
                }
                else if ((node_kind & NodeKind.VariableLike) != NodeKind.None)
                {
                    text = "$" + n.Name;
                }
                else if ((node_kind & NodeKind.Executable) != NodeKind.None)
                {
                    text = n.Name;
                }
                else if ((node_kind & NodeKind.LabelStatement) == NodeKind.LabelStatement)
                {
                    text = n.Name + ":";
                }
                else if ((node_kind & NodeKind.StaticMethodName) == NodeKind.StaticMethodName)
                {
                    text = n.Name;
                }
                else if (node_kind == NodeKind.File)
                {
                    // File nodes show only the file-name part of their path.
                    text = PathUtils.GetFileName(n.Name.AsSpan()).ToString();
                }
                else
                {
                    return;
                }
                add(new NodeItem(text, n, flags));
            });
            if (namespaces.Count + namespaces_from_aliases.Count > 0)
            {
                // A set merges the two sources, so a name found both ways is listed once.
                HashSet<Name> mergedNamespaces = new HashSet<Name>();
                mergedNamespaces.UnionWith(namespaces.Keys);
                mergedNamespaces.UnionWith(namespaces_from_aliases.Keys);
                foreach (Name item in mergedNamespaces)
                {
                    Add(new NodeItem(item.Value, new NamespaceNode(new QualifiedName(item)), NodeItem.Flags.None));
                }
            }
        }

        private void RemoveDuplicities(DuplicityHandling handling)
        {
            // First and Last compare by display text, as Display does; Last keeps the later item.
            NodeItemComparer comparer = handling == DuplicityHandling.Simple ? NodeItemComparer.EqualitySimple : handling == DuplicityHandling.FullName ? NodeItemComparer.EqualityFullName : NodeItemComparer.EqualityDisplay;
            // The pooled set uses the chosen comparer, so set.Add fails for an item equal to one
            // already kept.
            HashSet<NodeItem> set = comparer.HashSetPool.Allocate();
            int count = 0;
            if (handling == DuplicityHandling.Last)
            {
                // The kept items are gathered at the end in their order, then moved to the front.
                count = _count;
                // Example: [a1, b, a2] with a1 and a2 equal: a2 goes to slot 2, b to slot 1, and
                // a1 is dropped; the copy gives [b, a2] and a count of 2. Writes land at or after
                // the read index, so nothing unread is overwritten.
                for (int i = _count - 1; i >= 0; i--)
                {
                    if (set.Add(_array[i]))
                    {
                        _array[--count] = _array[i];
                    }
                }
                Array.Copy(_array, count, _array, 0, _count - count);
                count = _count - count;
            }
            else
            {
                // Keeps the first of each equal group in place; the write index never passes the
                // read index.
                for (int i = 0; i < _count; i++)
                {
                    if (set.Add(_array[i]))
                    {
                        _array[count++] = _array[i];
                    }
                }
            }
            comparer.HashSetPool.Free(set);
            // Clears the dropped tail so removed items are no longer referenced by the array.
            Array.Clear(_array, count, _count - count);
            _count = count;
        }

        private void FinalizeList(ICodeSenseNodeInfo ctx, bool sort)
        {
            Except(ctx.Except);
            if (sort)
            {
                // All comparers share the base Compare, so this orders by display text ignoring
                // case, then by up to three namespace segments.
                Array.Sort(_array, 0, _count, NodeItemComparer.EqualitySimple);
            }
        }

        #region NodeItemComparer

        /// <summary>
        /// Node comparator that defines how unique Keys are build.
        /// </summary>
        abstract class NodeItemComparer : IEqualityComparer<NodeItem>, IComparer<NodeItem>
        {
            /// <summary>
            /// Each comparer's sets are built with that comparer; freeing a set clears it for
            /// reuse.
            /// </summary>
            public readonly ObjectPool<HashSet<NodeItem>> HashSetPool;

            public abstract bool Equals(NodeItem x, NodeItem y);

            protected NodeItemComparer()
            {
                HashSetPool = new ObjectPool<HashSet<NodeItem>>(
                    new ObjectPool<HashSet<NodeItem>>.Factory(() => new HashSet<NodeItem>(this)),
                    new ObjectPool<HashSet<NodeItem>>.FreeContract((o) => o.Clear())
                );
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int Compare(string x, string y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase);

            public int Compare(NodeItem left, NodeItem right)
            {
                const int Levels = 3;
                string leftText = left.DisplayText, rightText = right.DisplayText;
                int result = Compare(leftText, rightText);
                if (result != 0)
                {
                    return result;
                }
                // Equal texts fall back to the first three namespace segments when both nodes have
                // qualified names; otherwise they compare equal.
                if (left.Node is INodeWithQualifiedName leftName && right.Node is INodeWithQualifiedName rightName)
                {
                    Name[] @as = leftName.QualifiedName.Namespaces;
                    Name[] qs = rightName.QualifiedName.Namespaces;
                    for (int i = 0; i < Levels; i++)
                    {
                        if (i < @as.Length)
                        {
                            if (i < qs.Length)
                            {
                                Name x = @as[i], y = qs[i];
                                // Segments with equal hash codes are taken as equal without
                                // comparing their text.
                                if (x.GetHashCode() != y.GetHashCode() && (result = Compare(x.Value, y.Value)) != 0)
                                {
                                    return result;
                                }
                            }
                            else
                            {
                                return 1;
                            }
                        }
                        else
                        {
                            // When one list runs out first it sorts earlier: Foo in [A] comes
                            // before Foo in [A, B]. If both run out together the result stays 0.
                            if (i < qs.Length)
                            {
                                return -1;
                            }
                            break;
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// &amp; binds tighter than ^, so the ordinal hash of the display text is XORed with
            /// the kind masked by 447. Every comparer uses this hash.
            /// </summary>
            public int GetHashCode(NodeItem obj) => StringComparer.Ordinal.GetHashCode(obj.DisplayText) ^ (int)obj.Node.Kind & 447;

            /// <summary>Equality comparator of nodes that compares node references.</summary>
            public static readonly NodeItemComparer EqualitySimple = new ComparerSimple();

            /// <summary>Equality comparator that compares nodes based on their DisplayText values.</summary>
            public static readonly NodeItemComparer EqualityDisplay = new ComparerDisplay();

            /// <summary>Equality comparator that is more narrow that DisplayName.</summary>
            public static readonly NodeItemComparer EqualityFullName = new ComparerFullName();

            /// <summary>Equality comparator of nodes that ignores node details.</summary>
            internal sealed class ComparerSimple : NodeItemComparer
            {
                /// <summary>
                /// Equal only for the same node reference.
                /// </summary>
                public override bool Equals(NodeItem x, NodeItem y) => x.Node == y.Node;
            }

            /// <summary>Equality comparator of nodes based on their DisplayText values. That means,
            /// that can cointain different nodes (not the same node definition) that represent the same display text.
            /// NodeItems representing the same object has to be also accounted as equal.</summary>
            internal class ComparerDisplay : NodeItemComparer
            {
                /// <summary>
                /// Needs matching HiddenAttributes bits as well as ordinal-equal display text.
                /// </summary>
                public override bool Equals(NodeItem x, NodeItem y) => (x.Node.Kind & NodeKind.HiddenAttributes) == (y.Node.Kind & NodeKind.HiddenAttributes) && string.Equals(x.DisplayText, y.DisplayText, StringComparison.Ordinal);
            }

            /// <summary>More narrow comparison of two nodes by their DisplayText value and FullName value.</summary>
            internal sealed class ComparerFullName : ComparerDisplay
            {
                public override bool Equals(NodeItem x, NodeItem y) => base.Equals(x, y) && EqualsFQN(x.Node as INodeWithQualifiedName, y.Node as INodeWithQualifiedName);

                /// <summary>
                /// Two non-qualified nodes count as equal here, since null == null; one qualified
                /// and one not do not.
                /// </summary>
                private static bool EqualsFQN(INodeWithQualifiedName x, INodeWithQualifiedName y) => x == y || (x != null && y != null && EqualsFQN(x.QualifiedName, y.QualifiedName));

                private static bool EqualsFQN(QualifiedName x, QualifiedName y)
                {
                    Name[] @as = x.Namespaces, qs = y.Namespaces;
                    if (@as.Length != qs.Length)
                    {
                        return false;
                    }
                    for (int i = 0; i < @as.Length; i++)
                    {
                        // Differing segment hashes reject early, before the full QualifiedName
                        // comparison.
                        if (@as[i].GetHashCode() != qs[i].GetHashCode())
                        {
                            return false;
                        }
                    }
                    return x.Equals(y);
                }
            }
        }

        #endregion

        public enum DuplicityHandling
        {
            /// <summary>Attempt to simplify the list (remove duplicities from result) without removing
            /// more result items as possible. The default choice.</summary>
            Simple,
            /// <summary>Remove duplicit element by display text value.</summary>
            Display,
            /// <summary>Remove duplicit element by display text and full name.</summary>
            FullName,
            /// <summary>Of elements with the same display text, keep the first one.</summary>
            First,
            /// <summary>Of elements with the same display text, keep the last one.</summary>
            Last,
        }
    }
}
