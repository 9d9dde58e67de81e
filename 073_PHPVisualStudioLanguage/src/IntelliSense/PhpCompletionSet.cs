/*
 * Supplies the PHP entries shown in the Visual Studio completion window, built from the parser's
 * node list, and chooses which entry to preselect. The constructor wraps the nodes in a read-only
 * list and filters it right away. Each Filter call reads the text under the applicable span, trims
 * leading whitespace and narrows the list to nodes whose display text matches that pattern. The
 * list maps visible positions to node indices and creates completion items only when the editor
 * asks for them. SelectBestMatch scores the visible nodes, can prefer recently used names, and
 * applies the preselection rules for the current usage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using PHP.VisualStudio.Language.Editor;
using PHP.VisualStudio.Language.IntelliSense.Helpers;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Span = Microsoft.VisualStudio.Text.Span;
using NodeFlags = Renvilia.PHP.CodeSense.Completion.NodeItem.Flags;
using System.Linq.Expressions;
using System.Windows;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using PHP.VisualStudio.Language.Nodes.Helpers;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Imaging;

namespace PHP.VisualStudio.Language.IntelliSense
{
    /// <summary>
    /// PHP completion set.
    /// </summary>
    sealed partial class PhpCompletionSet : CompletionSet
    {
        #region IPhpCompletion

        /// <summary>
        /// PHP completion item information.
        /// </summary>
        internal interface IPhpCompletion
        {
            UIElement TooltipContent { get; }

            INode Node { get; }

            NodeUsage Usage { get; }

            NodeFlags NodeItemFlags { get; }
        }

        #endregion

        #region Completion

        sealed partial class PhpCompletion : Completion4, IPhpCompletion
        {
            /// <summary>
            /// <see cref="Node"/> corresponding to this completion item.
            /// </summary>
            private readonly INode _node;

            /// <summary>
            /// Parent list.
            /// </summary>
            private readonly PhpCompletionList _list;

            /// <summary>
            /// Corresponding node.
            /// </summary>
            public INode Node => _node;

            /// <summary>
            /// Parser usage.
            /// </summary>
            public NodeUsage Usage => _list.Usage;

            /// <summary>
            /// Provides the node tooltip.
            /// </summary>
            public UIElement TooltipContent
            {
                get
                {
                    INode node = _node;
                    int overloadsCount = 0;

                    List<INode> overloads;
                    // Only functions and types are grouped by name. The lookup is case-insensitive
                    // because Duplicities uses an OrdinalIgnoreCase comparer, and it finds nothing
                    // when the list had no duplicates.
                    if ((node.Kind & (NodeKind.Function | NodeKind.Type)) != 0 && _list.Duplicities.TryGetValue(((IHasName)node).Name, out overloads))
                    {
                        // The array starts with this node, followed by every duplicate of the same
                        // kind. For a function named Foo with two other same-kind entries named
                        // Foo or foo, the array has three elements.
                        BoundNode[] boundNodes = new[] { node }
                            .Concat(overloads.Where(n => n.Kind == _node.Kind))
                            .Select(n => BoundNode.Create(n))
                            .ToArray();

                        // FilterNodes works on the array in place against the current context.
                        // Whatever it leaves in slot 0 is the node the tooltip describes.
                        PhpSignatureHelpSource.FilterNodes(boundNodes, ((IHasName) node).Name, _list.Context);

                        node = boundNodes[0].OriginalNode;
                        // An array's length cannot change, so in the example above this is always
                        // 3 - 1 = 2 overloads mentioned in the tooltip.
                        overloadsCount = boundNodes.Length - 1;
                    }

                    // Renders the chosen node with the list's naming context and the project of
                    // the file being edited. The result is cast to UIElement, so it is null if the
                    // helper returns anything else.
                    return Language.IntelliSense.QuickInfo.QuickInfoContentHelper.GetQuickInfoContent(node, _list.NamingContext, null, QuickInfoFeatures.AsWpf, overloadsCount, _list.Context.File.Project) as UIElement;
                }
            }

            /// <summary>
            /// Provides text to display in the QuickInfo section of the IntelliSense window if the QuickInfo section is open and this is the selected item.
            /// </summary>
            public override string Description
            {
                get => "...";
                set => base.Description = value;
            }

            /// <summary>
            /// Number of all overloaded functions.
            /// </summary>
            private int OverloadsCount
            {
                get
                {
                    int overloadsCount = 0;

                    List<INode> overloads;
                    if ((_node.Kind & (NodeKind.Function | NodeKind.Type)) != 0 && _list.Duplicities.TryGetValue(((IHasName)_node).Name, out overloads))
                    {
                        overloadsCount = overloads.Count(n => n.Kind == _node.Kind);
                    }

                    return overloadsCount;
                }
            }

            /// <summary>
            /// The <see cref="CodeComplete.ModifiedCompletion.InsertionText"/> will be inserted when this <see cref="Completion"/> gets committed.
            /// </summary>
            public override string InsertionText
            {
                // The node's own replacement text wins unless DontCompleteText is set or the node
                // gives no replacement. In that case the explicitly set insertion text is used,
                // and then the display text if none was set.
                get => ((NodeItemFlags & NodeFlags.DontCompleteText) == 0 && _node is INodeWithCompletionText withText && withText.Replacement != null) ? withText.Replacement : (base.InsertionText ?? DisplayText);

                set
                {
                    // Setting the flag makes every later read return the value assigned here
                    // rather than the node's replacement text.
                    NodeItemFlags |= NodeFlags.DontCompleteText;
                    base.InsertionText = value;
                }
            }

            /// <summary>
            /// Image for the <see cref="Node"/>.
            /// </summary>
            public override ImageMoniker IconMoniker
            {
                get
                {
                    // The glyph comes from the node itself each time it is read, so it is not
                    // cached per item.
                    return GlyphFactory.ImageMoniker(_node);
                }
            }

            /// <summary>
            /// A single static array holds the warning icon and is shared by every inaccessible
            /// item, so showing it allocates nothing per item.
            /// </summary>
            static readonly IEnumerable<CompletionIcon> s_AttributeIconsWithExclamation = new[] { new CompletionIcon2(KnownMonikers.IntellisenseWarning, null, null) };

            /// <summary>
            /// Attribute icons.
            /// </summary>
            public override IEnumerable<CompletionIcon> AttributeIcons
            {
                get
                {
                    // Inaccessible items show a single shared warning icon instead of the
                    // base icons.
                    return (NodeItemFlags & NodeFlags.IsInaccessible) == 0
                        ? base.AttributeIcons
                        : s_AttributeIconsWithExclamation;
                }
                set
                {
                    base.AttributeIcons = value;
                }
            }

            /// <summary>
            /// Read by InsertionText and AttributeIcons. The InsertionText setter is the only
            /// member here that adds a flag (DontCompleteText).
            /// </summary>
            public NodeFlags NodeItemFlags { get; private set; }
        }
        #endregion

        #region CompletionList

        /// <summary>
        /// List of completions providing a list of <see cref="ModifiedCompletion"/> instances.
        /// </summary>
        private sealed class PhpCompletionList : IList<Completion>, IList, INotifyCollectionChanged
        {
            private readonly CodeSenseContext _ctx;
            private readonly NodeUsage _usage;
            private readonly IIntelliSenseOptions _options;

            /// <summary>
            /// <see cref="NamingContext"/> the <see cref="PhpQuickInfo"/> should use for formating texts.
            /// </summary>
            internal NamingContext NamingContext => _ctx.Naming;

            internal CodeSenseContext Context => _ctx;
            internal NodeUsage Usage => _usage;

            /// <summary>
            /// List of duplicities.
            /// </summary>
            /// <remarks>
            /// This value is <c>null</c> if there is no duplicite in the list of nodes.
            /// </remarks>
            private readonly List<INode> _duplicitieslist;
            /// <summary>
            /// Built on first use from _duplicitieslist and then kept, so later changes to that
            /// list are not seen.
            /// </summary>
            private Dictionary<string, List<INode>> _duplicities;
            internal Dictionary<string, List<INode>> Duplicities
            {
                get
                {
                    if (_duplicities == null)
                    {
                        // Keys are compared ignoring case, so "Foo" and "foo" share one entry. The
                        // key keeps the spelling of the first node seen. For nodes Foo, foo and
                        // Bar the result is Foo -> [Foo, foo] and Bar -> [Bar].
                        var dic = new Dictionary<string, List<INode>>(StringComparer.OrdinalIgnoreCase);
                        var lst = _duplicitieslist;
                        // A null duplicate list yields an empty dictionary rather than null, so
                        // callers can use TryGetValue without a null check.
                        if (lst != null)
                        {
                            for (int i = 0; i < lst.Count; i++)
                            {
                                var node = lst[i];

                                List<INode> nested;
                                // Every node in the duplicate list must implement IHasName, or the
                                // cast throws InvalidCastException.
                                if (dic.TryGetValue(((IHasName)node).Name, out nested))
                                    nested.Add(node);
                                else
                                    dic[((IHasName)node).Name] = new List<INode>() { node };
                            }
                        }
                        _duplicities = dic;
                    }

                    return _duplicities;
                }
            }

            /// <summary>
            /// All sorted nodes.
            /// </summary>
            private List<NodeItem> _nodes;
            /// <summary>
            /// Lazily created completion items, indexed by node index rather than visible position,
            /// and the same length as _nodes.
            /// </summary>
            private PhpCompletion[] _items;
            /// <summary>
            /// The default value means no filter, so every node is visible. Otherwise it holds node
            /// indices in ascending order, and position i of the visible list is node _filtered[i].
            /// </summary>
            private ValueList<int> _filtered;

            /// <summary>
            /// Initializes a new instance of the <see cref="PhpCompletionList"/> class.
            /// </summary>
            /// <param name="nodes">The list of nodes to be shown.</param>
            public PhpCompletionList(
                NodeItemList2 nodes,
                ICodeSenseNodeInfo nodeinfo,
                IIntelliSenseOptions options)
            {
                ExceptionUtils.ThrowIfNull(nodes);
                ExceptionUtils.ThrowIfNull(nodeinfo);

                _ctx = nodeinfo.Context;
                _usage = nodeinfo.Usage;
                _options = options;

                _nodes = nodes.Nodes;
                _duplicitieslist = nodes.Duplicities;
                _items = new PhpCompletion[_nodes.Count];
            }

            /// <summary>
            /// Turns a visible position into a node index through the filter, when one is active,
            /// and then returns the cached item for that node. An index outside the visible range
            /// throws from the underlying list.
            /// </summary>
            private PhpCompletion GetCompletionAt(int index)
            {
                EnsureSorted();
                if (!_filtered.IsDefault)
                {
                    index = _filtered[index];
                }
                return EnsureCompletion(index);
            }

            /// <summary>
            /// Takes a node index, not a visible position. The first request creates the item and
            /// caches it, so later requests return the same instance.
            /// </summary>
            private PhpCompletion EnsureCompletion(int index)
            {
                var result = _items[index];
                if (result == null)
                {
                    _items[index] = result = new PhpCompletion(_nodes[index], this);
                }
                return result;
            }

            private void EnsureSorted()
            {
            }

            /// <summary>
            /// Comparison of two attributes/identifiers.
            /// </summary>
            /// <param name="a">First value, cannot be <c>null</c>.</param>
            /// <param name="b">Second value, cannot be <c>null</c>.</param>
            /// <returns>Comparison result.</returns>
            private static int Compare(string a, string b)
            {
                // Used by GetBestMatch to break ties between equally scored nodes in
                // case-insensitive alphabetical order.
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Compares the <c>upper-case</c> of the two given characters.
            /// </summary>
            private static bool EqualsIgnoreCase(char a, char b)
            {
                return StringUtils.ToUpperAsciiInvariant(a) == StringUtils.ToUpperAsciiInvariant(b);
            }

            void EnsureCompletions()
            {
                var items = _items;
                var nodes = _nodes;

                for(int i = 0; i < items.Length; i++)
                {
                    if (items[i] == null)
                        items[i] = new PhpCompletion(nodes[i], this);
                }
            }

            /// <summary>
            /// Rebuilds the visible index list from the given text and tells listeners through a
            /// Reset notification.
            /// </summary>
            public void Filter(string text)
            {
                // Empty text clears the filter, so every node becomes visible again.
                if (string.IsNullOrEmpty(text))
                {
                    _filtered = default(ValueList<int>);
                    RaiseCollectionChanged();
                }
                else
                {
                    ValueList<int> filtered = new ValueList<int>(64);
                    // The same pattern type is used by GetBestMatch and for highlighting, so
                    // filtering, scoring and highlighting agree on what matches.
                    var pattern = CompletionPattern.Create(text);

                    var nodes = _nodes;
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        CompletionPattern.CompletionMatch match;
                        if (pattern.TryMatchPattern(nodes[i].DisplayText, out match))
                            filtered.Add(i);
                    }

                    // When nothing matches, the previous filter and its notification are both
                    // kept, so the window goes on showing the last non-empty result instead of an
                    // empty list.
                    if (filtered.Count != 0)
                    {
                        _filtered = filtered;
                        RaiseCollectionChanged();
                    }
                }
            }

            private enum CharClass { Delimiter, LowerCaseLetter, UpperCaseLetter }

            private static CharClass GetCharClass(char c)
            {
                if (c >= 'a' && c <= 'z')
                {
                    return CharClass.LowerCaseLetter;
                }

                if (c >= 'A' && c <= 'Z')
                {
                    return CharClass.UpperCaseLetter;
                }

                return CharClass.Delimiter;
            }

            /// <summary>
            /// The method searches for a character or a character after upper-case transition.
            /// </summary>
            /// <param name="lchar">The lower-caese character to find.</param>
            /// <param name="displaytext">The text to be searched.</param>
            /// <returns>The index of the character which was found; otherwise, <c>-1</c> if not found.</returns>
            private static int FiterByCharacterIgnoreCase(char lchar, string displaytext)
            {
                CharClass previous = default(CharClass) - 1;
                for (int i = 0, length = displaytext.Length; i < length; i++)
                {
                    char c = displaytext[i];
                    CharClass current = GetCharClass(c);

                    if (previous < current)
                    {
                        if (c == lchar || char.ToLowerInvariant(c) == lchar)
                        {
                            return i;
                        }
                    }

                    previous = current;
                }

                return -1;
            }

            /// <summary>
            /// Gets the best match.
            /// </summary>
            /// <param name="text">Current text filter.</param>
            /// <param name="allowSelect">On return contains value or <c>true</c> if preselection is allowed (in options).</param>
            /// <param name="recentGetter">Optional. A function that returns recently used qualified names.</param>
            /// <returns></returns>
            public CompletionSelectionStatus GetBestMatch(ReadOnlySpan<char> text, bool allowselect = true, Func<IList<string>> recentGetter = null)
            {
                // Set only when a strictly better accessible match is found, and cleared again if
                // a later node ties with the current best.
                bool prerecommend = false;
                // Lower values rank higher. bestIndex is a node index, because the enumerator's
                // CurrentIndex is used with _nodes and EnsureCompletion.
                int bestIndex = -1, bestValue = int.MaxValue;

                // gets best match:
                NodeItemEnumerator nodes = new NodeItemEnumerator(_nodes, _filtered);
                // The enumerator visits only the visible nodes, following the filter.
                var pattern = CompletionPattern.Create(text);

                // With empty text no scoring is done, so bestIndex stays -1 unless the
                // recent-member pass below sets it.
                if (!text.IsEmpty)
                {
                    while (nodes.MoveNext())
                    {
                        var item = nodes.Current;

                        CompletionPattern.CompletionMatch match;
                        if (pattern.TryMatchPattern(item.DisplayText, out match))
                        {
                            // InitialMatchValue adds the numeric value of the IsInaccessible flag,
                            // so an inaccessible node ranks after an accessible node with the same
                            // match value.
                            int value = pattern.GetMatchValue(match) + item.DisplayFlags.InitialMatchValue();
                            // Example: two nodes both score 0. The first sets bestValue to 0 and
                            // prerecommend to true. The second equals bestValue, so prerecommend
                            // is cleared.
                            prerecommend &= value != bestValue;

                            // Ties keep the name that sorts first ignoring case. For "abd" tying
                            // with an earlier "abc", the comparison is positive, so "abc" stays
                            // best.
                            if (value < bestValue || (bestIndex >= 0 && value == bestValue && Compare(item.DisplayText, _nodes[bestIndex].DisplayText) < 0))
                            {
                                prerecommend = value < bestValue && item.DisplayFlags.IsAccessible();
                                bestIndex = nodes.CurrentIndex;
                                bestValue = value;
                            }
                        }
                    }
                }

                // Recently used names are only consulted when no single accessible node clearly
                // won the scoring.
                if (!prerecommend && _options.PreselectRecentMember && recentGetter != null)
                {
                    int recently = -1;
                    var availableMatch = recentGetter();

                    if (availableMatch != null && availableMatch.Count != 0)
                    {
                        // The second pass reuses the same enumerator and visible set, looking only
                        // at nodes whose score equals bestValue.
                        nodes.Reset();
                        while (nodes.MoveNext())
                        {
                            var item = nodes.Current;

                            CompletionPattern.CompletionMatch match;
                            if (pattern.TryMatchPattern(item.DisplayText, out match) &&
                                pattern.GetMatchValue(match) + item.DisplayFlags.InitialMatchValue() == bestValue)
                            {
                                // The node must implement IHasName. The name is compared
                                // case-sensitively with the recent entries.
                                string name = ((IHasName)item.Node).Name;

                                // Entries later in the recent list take priority: the scan runs
                                // from the end down to just past the best entry found so far. With
                                // recent list [a, b, c], a node named b sets recently to 1, and
                                // then a node named c replaces it with recently 2.
                                for (int i = availableMatch.Count - 1; i > recently; i--)
                                    if (availableMatch[i] == name)
                                    {
                                        bestIndex = nodes.CurrentIndex;
                                        recently = i;
                                        break;
                                    }

                                // break because there already is a variable with desired name
                                if (recently == availableMatch.Count - 1)
                                    break;
                            }
                        }
                    }
                }

                // allows/denies preselect
                var usage = _usage;
                // Type, new-expression and member-access contexts never preselect, whatever
                // matched.
                if ((usage & (NodeUsage.Type | NodeUsage.New | NodeUsage.MemberAccess)) != 0)
                {
                    // for member or type usage just recommend variables:
                    allowselect = false;
                }
                else if (text.Length > 0 && text[0] == '$' && !_options.PreselectVariables)
                {
                    // if the text is variable and PreselectVariables is false:
                    allowselect = false;
                }
                else
                {
                    // For other usages preselection needs the best match's display text to contain
                    // the typed text, ignoring case. A fuzzy match that does not contain the text
                    // as a substring is shown but not selected.
                    if (text.Length > 0
                        && (bestIndex < 0 || !_nodes[bestIndex].DisplayText.AsSpan().Contains(text, StringComparison.OrdinalIgnoreCase)))
                    {
                        // text matches nothing or the best match does not contain the text:
                        allowselect = false;
                    }
                    else if (text.IsEmpty && (usage & (NodeUsage.Exception | NodeUsage.FunctionDeclaration | NodeUsage.Interface | NodeUsage.Trait)) != 0)
                    {
                        // do not select when text is empty
                        allowselect = false;
                    }
                    else if (text.Length > 0 && text[0] == '#')
                    {
                        // attribute operator, disable autocomplete
                        allowselect = false;
                    }
                }

                // gets return value:
                if (bestIndex < 0)
                {
                    // no match
                    return new CompletionSelectionStatus(this[0], false, false);
                }

                // Returns the best node's item, created on demand, with the computed selection and
                // recommendation flags.
                return new CompletionSelectionStatus(EnsureCompletion(bestIndex), allowselect, prerecommend);
            }

            #region INotifyCollectionChanged

            public event NotifyCollectionChangedEventHandler CollectionChanged;

            /// <summary>
            /// A Reset tells listeners to re-read the whole list, because filtering can change any
            /// position.
            /// </summary>
            private void RaiseCollectionChanged()
            {
                var eh = this.CollectionChanged;
                if (eh != null) eh(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }

            #endregion

            #region IList<ICompletion> Members

            /// <summary>
            /// Returns a visible position. The filter is taken into account, so the result indexes
            /// the same sequence as the indexer.
            /// </summary>
            public int IndexOf(Completion item)
            {
                PhpCompletion pc = item as PhpCompletion;
                if (pc == null) return -1;
                EnsureSorted();

                var filtered = _filtered;
                if (filtered.IsDefault)
                {
                    var items = _nodes;
                    for (int i = 0; i < items.Count; i++)
                    {
                        // Both the node reference and the display text must match, so items that
                        // share a node but show different text are told apart.
                        if (items[i].Node == pc.Node && items[i].DisplayText == pc.DisplayText)
                        {
                            return i;
                        }
                    }
                }
                else
                {
                    // With a filter, i is the visible position and filtered[i] is the node index
                    // it maps to.
                    for (int i = 0; i < filtered.Count; i++)
                    {
                        var nodeItem = _nodes[filtered[i]];
                        if (nodeItem.Node == pc.Node && nodeItem.DisplayText == pc.DisplayText)
                        {
                            return i;
                        }
                    }
                }

                return -1;
            }

            public void Insert(int index, Completion item)
            {
                /* The collection is already sorted. */
                throw new NotSupportedException();
            }

            public void RemoveAt(int index)
            {
                /* The collection is unmodifiable. */
                throw new NotSupportedException();
            }

            public Completion this[int index]
            {
                get { return GetCompletionAt(index); }
                set { /* The collection is unmodifiable. */ throw new NotSupportedException(); }
            }

            #endregion
            #region ICollection<ICompletion> Members

            public void Add(Completion item)
            {
                /* The collection is autosorted. Nothing can be added. */
                throw new NotSupportedException();
            }

            public void Clear()
            {
                /* The collection is unmodifiable. */
                throw new NotSupportedException();
            }

            /// <summary>
            /// Compares by node reference only, ignoring display text, and counts the item only if
            /// its node is visible under the current filter.
            /// </summary>
            public bool Contains(Completion item)
            {
                var pc = item as PhpCompletion;
                if (pc == null) return false;

                var items = _nodes;
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].Node == pc.Node)
                    {
                        if (_filtered.IsDefault || _filtered.Contains(i))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Copies the visible items in order. The target array needs room for Count elements
            /// from arrayIndex onward.
            /// </summary>
            public void CopyTo(Completion[] array, int arrayIndex)
            {
                foreach (var ic in this) array[arrayIndex++] = ic;
            }

            /// <summary>
            /// The number of visible nodes: all of them with no filter, otherwise the filtered
            /// count.
            /// </summary>
            public int Count => _filtered.IsDefault ? _nodes.Count : _filtered.Count;

            public bool IsReadOnly => true;

            public bool Remove(Completion item)
            {
                /* The collection is unmodifiable. */
                throw new NotSupportedException();
            }

            #endregion

            #region IEnumerable<ICompletion> Members

            /// <summary>
            /// An iterator that yields the visible items in order, creating each one when it is
            /// reached.
            /// </summary>
            public IEnumerator<Completion> GetEnumerator()
            {
                EnsureSorted();
                
                NodeItemEnumerator enumerator = new NodeItemEnumerator(_nodes, _filtered);
                while (enumerator.MoveNext())
                {
                    yield return EnsureCompletion(enumerator.CurrentIndex);
                }
            }

            #endregion
            #region IEnumerable Members

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion
            #region IList

            public int Add(object value)
            {
                throw new NotSupportedException();
            }

            public bool Contains(object value)
            {
                return Contains(value as Completion);
            }

            public int IndexOf(object value)
            {
                return IndexOf(value as Completion);
            }

            public void Insert(int index, object value)
            {
                throw new NotSupportedException();
            }

            public bool IsFixedSize => false;

            public void Remove(object value)
            {
                throw new NotSupportedException();
            }

            object IList.this[int index]
            {
                get
                {
                    return this[index];
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            #endregion
            #region ICollection

            public void CopyTo(Array array, int index)
            {
                foreach (var ic in this) array.SetValue(ic, index++);
            }

            public bool IsSynchronized => true;

            public object SyncRoot => this;

            #endregion
        }

        #endregion

        #region PhpCompletionSet

        #region Fields
        /// <summary>
        /// Owns every node and item shown by this set. Completions exposes it directly.
        /// </summary>
        private readonly PhpCompletionList _list;
        private readonly ICompletionSession _session;
        private readonly ISignatureHelpBroker _signatureBroker;
        /// <summary>
        /// The span text with leading whitespace removed, refreshed by each Filter and
        /// SelectBestMatch call.
        /// </summary>
        private string _candidateText;
        /// <summary>
        /// Becomes true the first time the candidate text is non-empty and never resets. It lets
        /// SelectBestMatch tell an empty span that was never typed in apart from one that was typed
        /// in and then cleared.
        /// </summary>
        private bool _hadCandidateText;
        #endregion

        #region Constructor

        /// <summary>
        /// The options argument is not checked for null, unlike the others. The list reads it in
        /// GetBestMatch.
        /// </summary>
        public PhpCompletionSet(ICompletionSession session, ISignatureHelpBroker signatureBroker, Renvilia.PHP.CodeSense.Completion.Implementation.NodeItemList2 nodes, Renvilia.PHP.CodeSense.Parser.ICodeSenseNodeInfo nodeinfo, ITrackingSpan span, IIntelliSenseOptions options)
        {
            ExceptionUtils.ThrowIfNull(session);
            ExceptionUtils.ThrowIfNull(signatureBroker);
            ExceptionUtils.ThrowIfNull(nodes);
            ExceptionUtils.ThrowIfNull(nodeinfo);
            ExceptionUtils.ThrowIfNull(span);

            this.Moniker = base.DisplayName = "PHP";
            this.ApplicableTo = span;
            this._list = new PhpCompletionList(nodes, nodeinfo, options);
            this._session = session;
            this._signatureBroker = signatureBroker;

            // Filters at once so the first list shown already reflects any text under the span.
            Filter();
        }

        #endregion

        /// <summary>
        /// Replaces the span that later Filter and SelectBestMatch calls read their text from.
        /// </summary>
        internal void SetApplicableTo(ITrackingSpan span)
        {
            this.ApplicableTo = span;
        }

        #region CompletionSet

        /// <summary>
        /// PHP node providers provides all information filtered out.
        /// </summary>
        public override IList<Completion> Completions => _list;

        internal Renvilia.PHP.CodeSense.Parser.CodeSenseContext Context => _list.Context;

        internal Renvilia.PHP.CodeSense.Parser.NodeUsage Usage => _list.Usage;

        /// <summary>
        /// Filters the <see cref="Completions"/> list and <see cref="ModifiedCompletion.DisplayText"/> for the member.
        /// </summary>
        public override void Filter()
        {
            // The candidate text must be refreshed first, because the list filters on whatever
            // _candidateText holds.
            SetCandidateText();
            _list.Filter(_candidateText);
        }

        private void SetCandidateText()
        {
            // Reads the span's text from the buffer's current snapshot, so every edit is taken
            // into account.
            ITextSnapshot currentSnapshot = this.ApplicableTo.TextBuffer.CurrentSnapshot;
            _candidateText = this.ApplicableTo.GetText(currentSnapshot);

            // trim any whitespace at the beginning
            int candidateOffset = 0;
            // Counts the leading whitespace characters. For text "  foo" the offset ends at 2.
            while (candidateOffset < _candidateText.Length && char.IsWhiteSpace(_candidateText[candidateOffset]))
            {
                candidateOffset++;
            }

            if (candidateOffset > 0)
            {
                // update the applicable span to accomodate the whitespace
                Span oldSpan = this.ApplicableTo.GetSpan(currentSnapshot);
                // The span moves past the whitespace and keeps its end. A span at 10 with length 5
                // becomes start 12, length 3. EdgeInclusive lets it grow as the user types at
                // either edge.
                this.ApplicableTo = currentSnapshot.CreateTrackingSpan(oldSpan.Start + candidateOffset, oldSpan.Length - candidateOffset, SpanTrackingMode.EdgeInclusive);

                _candidateText = _candidateText.Substring(candidateOffset);
            }

            // Only ever set to true here, never back to false.
            _hadCandidateText |= !string.IsNullOrEmpty(_candidateText);
        }

        /// <summary>
        /// Selects the item which should be preselected while showing the completion window.
        /// </summary>
        public override void SelectBestMatch()
        {
            SetCandidateText();

            // Preselection is allowed when there is text, or when the span has never held text.
            // After the user types and then deletes back to empty, nothing is preselected.
            SelectionStatus = _list.GetBestMatch(_candidateText.AsSpan(), !string.IsNullOrEmpty(_candidateText) || !_hadCandidateText, GetRecentMembers);
        }

        List<string> GetRecentMembers()
        {
            // Copies the cached recent names for this usage, so the type hints added below do not
            // change the cache.
            var list = new List<string>(PhpCompletionSource.RecentMembersCache.GetRecentMembers(_list.Usage));
            
            // Only for plain name usage, each open signature-help session on this view adds the
            // type hint of its current parameter.
            if (_list.Usage == NodeUsage.Name
                && _signatureBroker != null)
            {
                foreach (var sigsession in _signatureBroker.GetSessions(_session.TextView))
                {
                    var signature = sigsession.SelectedSignature;
                    if (signature != null)
                    {
                        var param = signature.CurrentParameter as PhpSignature.IPhpParameter;
                        if (param != null && !string.IsNullOrEmpty(param.TypeHint))
                        {
                            // Added at the end of the list, and GetBestMatch gives later entries
                            // priority, so a parameter's type hint outranks cached recent names.
                            list.Add(param.TypeHint);
                        }
                    }
                }
            }

            return list;
        }

        public override IReadOnlyList<Span> GetHighlightedSpansInDisplayText(string displayText)
        {
            IntelliSense.Helpers.CompletionPattern.CompletionMatch match;
            // Uses the same pattern as filtering, so the highlighted characters are the ones that
            // made the item match. Falls back to the base behavior when there is no text or no
            // match.
            if (!string.IsNullOrEmpty(_candidateText) && Helpers.CompletionPattern.Create(_candidateText).TryMatchPattern(displayText, out match))
            {
                return match.GetMatchSpans();
            }

            return base.GetHighlightedSpansInDisplayText(displayText);
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Helper methods.
    /// </summary>
    internal static class NodeFlagsExtension
    {
        /// <summary>
        /// True when the IsInaccessible bit is clear.
        /// </summary>
        public static bool IsAccessible(this NodeItem.Flags flags) => (flags & NodeItem.Flags.IsInaccessible) == 0;

        /// <summary>
        /// Gives 0 for accessible nodes and the numeric value of the IsInaccessible bit otherwise.
        /// GetBestMatch adds this to the match value to rank inaccessible nodes lower.
        /// </summary>
        public static int InitialMatchValue(this NodeItem.Flags flags) => (int)(flags & NodeItem.Flags.IsInaccessible);
    }
}
