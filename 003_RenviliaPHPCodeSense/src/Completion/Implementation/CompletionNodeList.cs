/*
 * Turns a sequence of PHP nodes into display texts for a name list, guided by the partly typed
 * element name, usage and naming context carried in an ICodeSenseNodeInfo. ResolveDisplayText
 * looks at the typed name and picks one of four ways to build the list. Each way fills a pooled
 * HashSet whose comparer decides what counts as a duplicate, and every rejected node is recorded
 * in Duplicities. Helpers rewrite qualified names relative to the current namespace and to
 * use-aliases before adding them. Finalize then copies the set into Nodes, drops excluded texts,
 * prefixes doc tags with '@' and optionally sorts.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Utilities;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.CodeSense.Tables.Implementation;

namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
	/// <summary>
	/// Holds the result of the last ResolveDisplayText call. Nodes and Duplicities are reused and
	/// cleared on every call, so a caller must read them before calling again.
	/// </summary>
	public sealed class NodeItemList2
	{
        #region NodeItemComparer

        /// <summary>
        /// Both equality for the pooled HashSet and ordering for the final sort. Each subclass
        /// defines only Equals, so GetHashCode and Compare are the same for all three.
        /// </summary>
        abstract class NodeItemComparer : IEqualityComparer<NodeItem>, IComparer<NodeItem>
        {
            /// <summary>
            /// Two items are duplicates only when they wrap the very same node object, whatever
            /// their display texts.
            /// </summary>
            class ComparerSimple : NodeItemComparer
            {
                public override bool Equals(NodeItem x, NodeItem y)
                {
                    return ReferenceEquals(x.Node, y.Node);
                }
            }

            class ComparerDisplay : NodeItemComparer
            {
                /// <summary>
                /// Only these kind bits count toward equality, so other flags on a node's Kind do
                /// not stop two same-named items of the same category from merging.
                /// </summary>
                const NodeKind KindMask = NodeKind.Variable | NodeKind.Function | NodeKind.Type | NodeKind.Constant | NodeKind.Namespace | NodeKind.Keyword | NodeKind.DocTag;

                public override bool Equals(NodeItem x, NodeItem y)
                {
                    return
                        (x.Node.Kind & KindMask) == (y.Node.Kind & KindMask) &&
                        string.Equals(x.DisplayText, y.DisplayText, StringComparison.Ordinal);
                }
            }

            /// <summary>
            /// Same as display equality, but items must also share a qualified name. Two nodes
            /// without qualified names pass this extra check.
            /// </summary>
            class ComparerFullName : ComparerDisplay
            {
                public override bool Equals(NodeItem x, NodeItem y)
                {
                    return base.Equals(x, y) && EqualsFQN(x.Node, y.Node);
                }

                /// <summary>
                /// Returns true when both nodes carry equal qualified names or when neither carries
                /// one, and false when only one of them does.
                /// </summary>
                static bool EqualsFQN(INode x, INode y)
                {
                    INodeWithQualifiedName xQNodeInfo = x as INodeWithQualifiedName;
                    if (xQNodeInfo != null)
                    {
                        INodeWithQualifiedName yQNodeInfo = y as INodeWithQualifiedName;
                        if (yQNodeInfo != null)
                        {
                            return xQNodeInfo.QualifiedName.Equals(yQNodeInfo.QualifiedName);
                        }
                        return false;
                    }

                    return !(y is INodeWithQualifiedName);
                }
            }

            public static readonly NodeItemComparer EqualitySimple = new ComparerSimple();
            public static readonly NodeItemComparer EqualityDisplay = new ComparerDisplay();
            public static readonly NodeItemComparer EqualityFullName = new ComparerFullName();

            /// <summary>
            /// Each comparer owns its own pool, so a set taken from it always hashes and compares
            /// with that comparer.
            /// </summary>
            public readonly ObjectPool<HashSet<NodeItem>> HashSetPool;

            public abstract bool Equals(NodeItem x, NodeItem y);

            public static NodeItemComparer GetComparer(DuplicityHandling duplicityHandling)
            {
                switch (duplicityHandling)
                {
                    case DuplicityHandling.Simple: return EqualitySimple;
                    case DuplicityHandling.Display: return EqualityDisplay;
                    case DuplicityHandling.FullName: return EqualityFullName;
                }
                // Any DuplicityHandling value outside the three listed ones is rejected here.
                throw new ArgumentException();
            }

            protected NodeItemComparer()
            {
                HashSetPool = new ObjectPool<HashSet<NodeItem>>(
                    () =>
                    {
                        // The pooled set is built with this comparer as its equality comparer,
                        // which ties set membership to the chosen duplicity handling.
                        return new HashSet<NodeItem>(this);
                    },
                    o =>
                    {
                        // Sets are cleared as they go back to the pool, so Allocate hands out an
                        // empty set.
                        o.Clear();
                    });
            }

            /// <summary>
            /// Orders case-insensitively while skipping one leading '$', so "$foo" sorts next to
            /// "foo"; items whose texts tie are ordered by DisplayFlags.
            /// </summary>
            public int Compare(NodeItem x, NodeItem y)
            {
                // '$' are ignored

                char cx = x.DisplayText[0];
                int sx = cx == '$' ? 1 : 0;

                char cy = y.DisplayText[0];
                int sy = cy == '$' ? 1 : 0;

                // Only up to 16 characters from each start offset are compared, so
                // "$abcdefghijklmnopX" and "abcdefghijklmnopY" compare equal here and fall through
                // to the flags.
                int c = string.Compare(
                    x.DisplayText, sx,
                    y.DisplayText, sy,
                    16,
                    StringComparison.OrdinalIgnoreCase);

                if (c == 0)
                {
                    return (int)x.DisplayFlags - (int)y.DisplayFlags;
                }

                return c;
            }

            public int GetHashCode(NodeItem obj)
            {
                // Because & binds tighter than ^, the masked kind is XORed onto a case-insensitive
                // hash of the text. The mask is a subset of KindMask, so items that
                // ComparerDisplay treats as equal get equal hashes.
                return
                    StringComparer.OrdinalIgnoreCase.GetHashCode(obj.DisplayText) ^
                    (int)obj.Node.Kind & (int)(NodeKind.Variable | NodeKind.Function | NodeKind.Type | NodeKind.Constant | NodeKind.Keyword | NodeKind.DocTag);
            }
        }
        #endregion

        /// <summary>
        /// Final display items. Finalize rewrites the whole list on each call.
        /// </summary>
        public List<NodeItem> Nodes { get; } = new List<NodeItem>();
        /// <summary>
        /// Nodes whose item was rejected by the set as a duplicate of an item already present.
        /// </summary>
        public List<INode> Duplicities { get; } = new List<INode>();

        /// <summary>
        /// Adds n under qname when qname lies inside ns. If qname sits exactly at depth ns, the
        /// bare name is added; if it is deeper, a namespace item is added for the next level. For
        /// ns [A] and A\B\foo, a NamespaceNode built from [A, B] and depth 2 is added with its name
        /// as text. Nodes not added by name end up in inaccessible when that list is given.
        /// </summary>
        static void AddQualifiedName(HashSet<NodeItem> list, List<INode> duplicities, List<INodeWithQualifiedName> inaccessible, INodeWithQualifiedName n, QualifiedName qname, Name[] ns)
        {
            if (IsInNamespace(ns, qname))
            {
                if (qname.Namespaces.Length == ns.Length)
                {
                    // A rejected add means an equal item is already present, so the node is
                    // recorded as a duplicity instead.
                    if (!list.Add(new NodeItem(qname.Name.Value, n)))
                    {
                        duplicities.Add(n);
                    }
                    return;
                }
                else
                {
                    // Adding a namespace item for a deeper name does not count as a duplicity even
                    // if the set already holds it.
                    var nn = new NamespaceNode(qname.Namespaces, ns.Length + 1);
                    list.Add(new NodeItem(nn.QualifiedName.Name.Value, nn));
                }
            }

            // Reached both for names outside ns and for deeper names, so a deeper node can appear
            // as a namespace step and also as inaccessible.
            if (inaccessible != null)
            {
                inaccessible.Add(n);
            }
        }

        /// <summary>
        /// Makes n's qualified name relative to the current namespace before handing it to
        /// AddQualifiedName. With current namespace A\B, the name A\B\C\foo becomes C\foo; A\B\foo
        /// becomes just foo.
        /// </summary>
        static void TranslateAndAddQualifiedName(HashSet<NodeItem> list, List<INode> duplicities, List<INodeWithQualifiedName> inaccessible, INodeWithQualifiedName n, Name[] ns, NamingContext naming)
        {
            var qname = n.QualifiedName;

            // Without a current namespace, names are used exactly as declared.
            if (naming != null && naming.CurrentNamespace != null)
            {
                if (IsInNamespace(naming.CurrentNamespace.Value.Namespaces, qname))
                {
                    Name[] newns;

                    if (qname.Namespaces.Length == naming.CurrentNamespace.Value.Namespaces.Length)
                    {
                        newns = Name.EmptyNames;
                    }
                    else
                    {
                        // Keeps the segments after the current namespace prefix. For A\B\C\D\foo
                        // under A\B this copies [C, D] from index 2.
                        newns = new Name[qname.Namespaces.Length - naming.CurrentNamespace.Value.Namespaces.Length];
                        System.Array.Copy(qname.Namespaces, naming.CurrentNamespace.Value.Namespaces.Length, newns, 0, newns.Length);
                    }

                    var cqname = new QualifiedName(qname.Name, newns);

                    AddQualifiedName(list, duplicities, inaccessible, n, cqname, ns);
                }
                else
                {
                    // Outside the current namespace, functions and constants are still offered by
                    // bare name when nothing has been typed before a separator, but only those
                    // declared globally.
                    if ((n.Kind & (NodeKind.Function | NodeKind.Constant)) != 0 &&
                        ns.Length == 0)
                    {
                        if (qname.IsSimpleName)
                        {
                            if (!list.Add(new NodeItem(qname.Name.Value, n)))
                            {
                                duplicities.Add(n);
                            }
                        }
                        else if (inaccessible != null)
                        {
                            inaccessible.Add(n);
                        }
                    }
                    else if ((n.Kind & NodeKind.Type) != 0 && inaccessible != null)
                    {
                        // Types from other namespaces are never listed by bare name here and only
                        // go to inaccessible.
                        inaccessible.Add(n);
                    }
                }
            }
            else
            {
                AddQualifiedName(list, duplicities, inaccessible, n, qname, ns);
            }
        }

        /// <summary>
        /// Used when the typed name starts at the global root: names are matched against the typed
        /// namespace prefix exactly as declared, with no current-namespace or alias rewriting and
        /// no inaccessible list.
        /// </summary>
        private static void ListFullyQualifiedNames(
            HashSet<NodeItem> list, List<INode> duplicities, IEnumerable<INode> nodes, Name[] ns)
        {
            foreach (var n in nodes)
            {
                // Only non-member functions, types, constants and namespaces reach the cast, which
                // relies on such nodes implementing INodeWithQualifiedName.
                if ((n.Kind & (NodeKind.Function | NodeKind.Type | NodeKind.Constant | NodeKind.Namespace)) != 0 && (n.Kind & NodeKind.Member) == 0)
                {
                    INodeWithQualifiedName qnode = (INodeWithQualifiedName)n;
                    AddQualifiedName(list, duplicities, null, qnode, qnode.QualifiedName, ns);
                }
            }
        }

        /// <summary>
        /// Handles a typed prefix such as B\ or namespace\B\: names are listed once as real
        /// namespaces relative to the current one, and then once more through a use-alias named by
        /// the prefix's first segment.
        /// </summary>
        private static void ListQualifiedNames(
            HashSet<NodeItem> list, List<INode> duplicities, IEnumerable<INode> nodes, Name[] ns, NamingContext naming)
        {
            // Must run first so that a leading namespace keyword is replaced by the current
            // namespace before any matching.
            ns = ResolveNamespace(ns, naming);

            // resolve as namespaces

            foreach (var n in nodes)
            {
                if ((n.Kind & (NodeKind.Function | NodeKind.Type | NodeKind.Constant | NodeKind.Namespace)) != 0 && (n.Kind & NodeKind.Member) == 0)
                {
                    TranslateAndAddQualifiedName(list, duplicities, null, (INodeWithQualifiedName)n, ns, naming);
                }
            }

            // resolve as aliases

            Renvilia.PHP.Syntax.QualifiedName qname;
            // Only a type alias is looked up, and only for the first typed segment.
            if (naming != null && naming.Aliases != null && ns.Length != 0 && naming.TryGetAlias(ns[0], AliasKind.Type, out qname))
            {
                // Namespace => <qname>

                var aliasns = NameUtils.ToNameArray(qname);

                foreach (var n in nodes)
                {
                    if ((n.Kind & (NodeKind.Function | NodeKind.Type | NodeKind.Constant | NodeKind.Namespace)) != 0 && (n.Kind & NodeKind.Member) == 0)
                    {
                        INodeWithQualifiedName qnode = (INodeWithQualifiedName)n;
                        var qn = qnode.QualifiedName;
                        if (IsInNamespace(aliasns, qn))
                        {
                            // Rebuilds the name with the alias in place of its target. With alias
                            // X for Foo\Bar and node Foo\Bar\Baz\fn, the namespaces [Foo, Bar,
                            // Baz] become [X, Baz].
                            var nspace = new Name[1 + qn.Namespaces.Length - aliasns.Length];
                            nspace[0] = ns[0];

                            // Copies the segments that follow the alias target, here one segment
                            // starting at index 2.
                            System.Array.Copy(qn.Namespaces, aliasns.Length, /* from */ nspace, 1, nspace.Length - 1);

                            var alqn = new QualifiedName(qn.Name, nspace);

                            // The rewritten name is matched against the typed prefix, so for ns
                            // [X] the example above adds a namespace item for Baz.
                            AddQualifiedName(list, duplicities, null, qnode, alqn, ns);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles names typed without any namespace separator. Each node is given display text by
        /// its kind, and qualified names go through current-namespace translation; aliases are
        /// added at the end.
        /// </summary>
        private static void ListNames(
            HashSet<NodeItem> list, List<INode> duplicities, List<INodeWithQualifiedName> inaccessible, IEnumerable<INode> nodes, ICodeSenseNodeInfo ctx)
        {
            foreach (var node in nodes)
            {
                var kind = node.Kind;
                string name;
                // Members are checked first, so a member function or constant never takes the
                // qualified-name path below.
                if ((kind & NodeKind.Member) != 0)
                {
                    // Member variables get a '$' only where the usage calls for a variable name;
                    // elsewhere, such as after ->, the bare name is shown.
                    if ((kind & NodeKind.Variable) != 0 &&
                        (ctx.Usage == NodeUsage.VariableName || ctx.Usage == NodeUsage.VarPropertyName))
                    {
                        // $variable
                        name = "$" + node.Name;
                    }
                    else
                    {
                        // name
                        name = node.Name;
                    }
                }
                else if ((kind & (NodeKind.Keyword | NodeKind.DocTag | NodeKind.BuiltInMember)) != 0)
                {
                    // globals
                    name = node.Name;

                    // Built-in TRUE, FALSE and NULL are also offered in lower case. That extra
                    // item is not counted as a duplicity when the set rejects it.
                    if ((kind & NodeKind.BuiltInMember) != 0 && name[0] != '_' &&
                        (name == "TRUE" || name == "FALSE" || name == "NULL"))
                    {
                        list.Add(new NodeItem(name.ToLowerInvariant(), node));
                    }
                }
                else if ((kind & (NodeKind.Function | NodeKind.Type | NodeKind.Constant | NodeKind.Namespace)) != 0) // n is INodeWithQualifiedName
                {
                    // Translated items are added inside the call, so the shared add below is
                    // skipped with continue.
                    TranslateAndAddQualifiedName(list, duplicities, inaccessible, (INodeWithQualifiedName)node, Name.EmptyNames, ctx.Context.Naming);
                    continue;
                }
                else if ((kind & NodeKind.Variable) != 0)
                {
                    name = "$" + node.Name;
                }
                else if ((kind & NodeKind.ConstantField) == NodeKind.ConstantField)
                {
                    // Constant fields are shown with a trailing colon, for example "name:".
                    name = node.Name + ":";
                }
                else if ((kind & NodeKind.NamedArgument) == NodeKind.NamedArgument)
                {
                    name = node.Name;
                }
                else if (kind == NodeKind.Import)
                {
                    // Imports are shown by the file name part of their path only.
                    name = PathUtils.GetFileName(node.Name.AsSpan()).ToString();
                }
                else
                {
                    // Nodes of any other kind produce no item.
                    continue;
                }

                if (!list.Add(new NodeItem(name, node)))
                {
                    duplicities.Add(node);
                }
            }

            // Runs after all nodes are listed, and its adds never record duplicities.
            ListAliases(list, nodes, ctx.Usage, ctx.NodeKind, ctx.Context.Naming);
        }

        /// <summary>
        /// One alias name and the node kinds it may stand for.
        /// </summary>
        private struct AliasInfo
        {
            public string Alias;
            public NodeKind Kind;
        }

        /// <summary>
        /// Groups aliases by their target, since several aliases can name the same qualified name.
        /// </summary>
        static void AddAliasInfo(Dictionary<QualifiedName, LinkedList<AliasInfo>> dict, QualifiedName qname, Name alias, NodeKind kind)
        {
            LinkedList<AliasInfo> aliases;

            if (!dict.TryGetValue(qname, out aliases))
            {
                dict[qname] = aliases = new LinkedList<AliasInfo>();
            }

            aliases.AddLast(new AliasInfo { Alias = alias.Value, Kind = kind });
        }

        static NodeKind AliasKindAsNodeKind(AliasKind kind)
        {
            switch (kind)
            {
                case AliasKind.Function: return NodeKind.Function;
                case AliasKind.Constant: return NodeKind.Constant;
                // Any alias kind other than function or constant may stand for a type or a
                // namespace.
                default: return NodeKind.Type | NodeKind.Namespace;
            }
        }

        /// <summary>
        /// Adds each alias as another display text for the node it targets. Unmatched
        /// namespace-capable aliases are then offered as namespace items.
        /// </summary>
        static void ListAliases(HashSet<NodeItem> list, IEnumerable<INode> nodes, NodeUsage usage, NodeKind kind, NamingContext naming)
        {
            if (naming == null || naming.Aliases == null || naming.Aliases.Count == 0 || kind == NodeKind.None)
            {
                return;
            }

            // Class-name and statement usages get no alias items.
            if ((usage & (NodeUsage.ClassName | NodeUsage.Statement)) != 0)
            {
                // skip

                return;
            }

            // A doc tag context only takes aliases when it is a type hint.
            if (kind == NodeKind.DocTag && usage != NodeUsage.TypeHint)
            {
                // skip

                return;
            }

            // Reverse map from alias target to its aliases, built from the naming context's alias
            // table.
            var qnames = new Dictionary<QualifiedName, LinkedList<AliasInfo>>(naming.Aliases.Count);

            foreach (var se in naming.Aliases)
            {
                AddAliasInfo(qnames, se.Value, se.Key.Name, AliasKindAsNodeKind(se.Key.Kind));
            }

            // List aliases

            foreach (INode n in nodes)
            {
                var qnode = n as INodeWithQualifiedName;
                LinkedList<AliasInfo> aliases;

                // A node matches when its qualified name is a target. Each alias is then used only
                // if its kind overlaps the node's kind.
                if (qnode != null && qnames.TryGetValue(qnode.QualifiedName, out aliases))
                {
                    var first = aliases.First;
                    while (first != null)
                    {
                        // Next is read before Remove, because a removed LinkedListNode no longer
                        // links to its neighbours.
                        var next = first.Next;

                        if ((n.Kind & first.Value.Kind) != NodeKind.None)
                        {
                            list.Add(new NodeItem(first.Value.Alias, qnode));

                            // Removing a used alias keeps it from being added twice and keeps it
                            // out of the namespace pass below.
                            aliases.Remove(first);

                            if (aliases.First == null)
                            {
                                qnames.Remove(qnode.QualifiedName);
                            }
                        }

                        first = next;
                    }

                    // Once every alias has been used the remaining nodes cannot match, so the scan
                    // stops early.
                    if (qnames.Count == 0)
                    {
                        break;
                    }
                }
            }

            // List namespaces for use declarations

            if (usage != NodeUsage.TypeHint)
            {
                foreach (var pair in qnames)
                {
                    foreach (var alias in pair.Value)
                    {
                        // For `use Foo\Bar as B;` with no node named Foo\Bar, this still offers B
                        // as a namespace, except in type hints.
                        if ((alias.Kind & NodeKind.Namespace) != 0)
                        {
                            list.Add(new NodeItem(alias.Alias, new NamespaceNode(pair.Key)));
                        }
                    }
                }
            }
        }

        // Helpers:

        static bool IsInNamespace(Name[] ns, QualifiedName qname)
        {
            // True when ns is a leading prefix of qname's namespaces, compared segment by segment.
            // An empty ns always matches.
            if (qname.Namespaces.Length < ns.Length)
            {
                return false;
            }

            for (int i = 0; i < ns.Length; i++)
            {
                if (ns[i] != qname.Namespaces[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Expands a leading namespace keyword into the current namespace. For current A\B, the
        /// prefix [namespace, C] becomes [A, B, C]; other prefixes are returned unchanged.
        /// </summary>
        private static Name[] ResolveNamespace(Name[] ns, NamingContext naming)
        {
            // beginning with namespace keyword inside braced expression

            if (ns.Length > 0 && ns[0].Value == "namespace")
            {
                // Without a naming context or current namespace the keyword is simply dropped,
                // leaving [C].
                var cns = naming != null && naming.CurrentNamespace != null ? naming.CurrentNamespace.Value.Namespaces : Name.EmptyNames;

                var newns = new Name[cns.Length + ns.Length - 1];

                System.Array.Copy(cns, newns, cns.Length);
                System.Array.Copy(ns, 1, newns, cns.Length, ns.Length - 1);

                ns = newns;
            }

            return ns;
        }

        /// <summary>
        /// Copies the set into result, then filters and adjusts it in place. Items are kept in the
        /// first count slots and the tail is trimmed at the end.
        /// </summary>
        static void Finalize(List<NodeItem> result, HashSet<NodeItem> set, ICodeSenseNodeInfo ctx, bool sort = false)
        {
            result.Clear();

            result.AddRange(set);

            int count = result.Count;

            // remove items defined in Except

            var except = ctx.Except;
            if (except != null && except.Count != 0)
            {
                // Walks backward and overwrites a removed slot with the last kept item. Each moved
                // item comes from a slot already checked, so no extra pass is needed, but order is
                // only restored by the optional sort.
                for (int i = count - 1; i >= 0; i--)
                {
                    if (except.Contains(result[i].DisplayText))
                    {
                        result[i] = result[--count];
                    }
                }
            }

            // Except is checked before '@' is added, so Except entries are matched against the
            // texts without '@'.
            if (ctx.Usage == NodeUsage.TypeHint && ctx.NodeKind == NodeKind.DocTag)
            {
                // add '@'.

                for (int i = 0; i < count; i++)
                {
                    var name = result[i].DisplayText;
                    if (name[0] != '@')
                    {
                        result[i] = result[i].WithDisplayText("@" + name);
                    }
                }
            }

            if (count < result.Count)
            {
                result.RemoveRange(count, result.Count - count);
            }

            if (sort)
            {
                // Any comparer instance works here because Compare is shared by all of them.
                result.Sort(NodeItemComparer.EqualitySimple);
            }
        }

        /// <summary>
        /// Chooses which NodeItemComparer decides duplicates: same node, same kind and text, or
        /// those plus the same qualified name.
        /// </summary>
        public enum DuplicityHandling
        {
            Simple, Display, FullName
        }

        /// <summary>
        /// Global names from inaccessible also get a leading-backslash form, for example \strlen.
        /// Unless ignoreInaccessible is set, every inaccessible node is also added by bare name and
        /// flagged as not in the naming context.
        /// </summary>
        void AddInaccessibleNodes(HashSet<NodeItem> list, List<INodeWithQualifiedName> inaccessible, bool ignoreInaccessible)
        {
            for (int i = 0; i < inaccessible.Count; i++)
            {
                INodeWithQualifiedName n = inaccessible[i];

                if (n.QualifiedName.Namespaces.Length == 0)
                {
                    // function() => \function()
                    list.Add(new NodeItem("\\" + n.QualifiedName.Name.Value, n));
                }

                if (!ignoreInaccessible)
                {
                    list.Add(new NodeItem(n.QualifiedName.Name.Value, n, NodeItem.Flags.IsNotInNamingContext));
                }
            }
        }

        /// <summary>
        /// Entry point. It throws on null nodes or ctx and rebuilds Nodes and Duplicities from
        /// scratch.
        /// </summary>
        public void ResolveDisplayText(IEnumerable<INode> nodes, ICodeSenseNodeInfo ctx, bool ignoreInaccessible, DuplicityHandling duplicityHandling, bool sort)
        {
            if (nodes == null) throw new ArgumentNullException("nodes");
            if (ctx == null) throw new ArgumentNullException("ctx");

            var comparer = NodeItemComparer.GetComparer(duplicityHandling);

            // The set comes from the chosen comparer's pool and is returned after Finalize has
            // copied its contents.
            var set = comparer.HashSetPool.Allocate();
            var duplicities = this.Duplicities;
            duplicities.Clear();

            // The typed element name decides the branch: fully qualified, qualified with segments,
            // or a bare name.
            QualifiedName qn = QualifiedNameExtension.MakeQualifiedName(ctx.ElementName, false);

            if (qn.IsFullyQualifiedName)
            {
                ListFullyQualifiedNames(set, duplicities, nodes, qn.Namespaces);
            }
            else if (qn.Namespaces.Length != 0)
            {
                // For QualifiedName and TypeName usages, a fresh context with no current namespace
                // is used instead of the file's naming context.
                ListQualifiedNames(set, duplicities, nodes, qn.Namespaces, (ctx.Usage != NodeUsage.QualifiedName && ctx.Usage != NodeUsage.TypeName) ? ctx.Context.Naming : new NamingContext(default(QualifiedName?)));
            }
            else if ((ctx.Usage == NodeUsage.QualifiedName || ctx.Usage == NodeUsage.TypeName) && !ctx.Context.IsInTypeDeclaration)
            {
                foreach (INode n in nodes)
                {
                    // Anonymous types are left out. Every other node is listed by its raw name,
                    // with no translation.
                    var type = n as ITableType;
                    if (type == null || !type.IsAnonymous)
                    {
                        if (!set.Add(new NodeItem(n.Name, n)))
                        {
                            duplicities.Add(n);
                        }

                        var qnode = n as INodeWithQualifiedName;
                        if (qnode != null)
                        {
                            var nsqname = qnode.QualifiedName;

                            if (nsqname.Namespaces.Length != 0)
                            {
                                // A namespaced node also offers its top-level namespace segment,
                                // for example A for A\B\foo.
                                set.Add(new NodeItem(nsqname.Namespaces[0].Value, new NamespaceNode(nsqname.Namespaces, 1)));
                            }
                        }
                    }
                }
            }
            else
            {
                // Filled by the translation helpers with names that are not reachable by their
                // short form.
                var inaccessible = new List<INodeWithQualifiedName>();

                ListNames(set, duplicities, inaccessible, nodes, ctx);

                // Class-name and instanceof usages never get the backslash or flagged forms.
                if ((ctx.Usage & (NodeUsage.ClassName | NodeUsage.Instanceof)) == 0)
                    AddInaccessibleNodes(set, inaccessible, ignoreInaccessible);
            }

            Finalize(this.Nodes, set, ctx, sort);

            // Must follow Finalize, because Free clears the set.
            comparer.HashSetPool.Free(set);
        }
    }

    #region NodeNameComparer

    /// <summary>
    /// Compares nodes by name only.
    /// </summary>
    internal sealed class NodeNameComparer : IEqualityComparer<INode>
	{
		private readonly StringComparison _comparison;

		/// <summary>
		/// Each access creates a new comparer instance.
		/// </summary>
		public static NodeNameComparer OrdinalIgnoreCase{ get{ return new NodeNameComparer(StringComparison.OrdinalIgnoreCase); } }

		private NodeNameComparer(StringComparison comparison){ this._comparison=comparison; }

		#region IEqualityComparer<INode> Members
		public bool Equals(INode x, INode y)
		{
			if (ReferenceEquals(x,y)) return true;
			if (x==null || y==null) return false;

			return string.Equals(x.Name, y.Name, this._comparison);
		}
        /// <summary>
        /// Always hashes case-insensitively, which matches the only comparison the private
        /// constructor is given.
        /// </summary>
        public int GetHashCode(INode obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name);
        }
        #endregion
    }

    #endregion

    #region NodeItemComparer

    /// <summary>
    /// Separate from the NodeItemComparer nested in NodeItemList2; inside that class the name
    /// refers to the nested one.
    /// </summary>
    internal sealed class NodeItemComparer : IEqualityComparer<NodeItem>
	{
		public static NodeItemComparer Ordinal{ get{ return new NodeItemComparer(); } }

		#region IEqualityComparer<NodeItem> Members
		public bool Equals(NodeItem x, NodeItem y)
		{
			// Requires the exact same Kind and an ordinal, case-sensitive match of display text.
			return x.Node.Kind == y.Node.Kind && x.DisplayText == y.DisplayText;
        }
        public int GetHashCode(NodeItem obj)
        {
            return obj.DisplayText.GetHashCode() ^ (int)obj.Node.Kind;
        }
        #endregion
	}

	#endregion
}
