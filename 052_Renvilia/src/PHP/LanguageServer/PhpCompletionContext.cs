using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Collections;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Completion.Implementation;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.LanguageServer.CodeActions;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// Context for completion items to store the state.
    /// </summary>
    internal sealed partial class PhpCompletionContext : ICodeSenseNodeInfo, INodeInfo
    {
        /// <summary>Singleton.</summary>
        private readonly PhpLanguageServer _host;

        /// <summary>Items created from the source tree. Referential equality to remember single item for particular node.</summary>
        private readonly NodeCompletionList _nodes = new NodeCompletionList();

        /// <summary>Completion node information from <see cref="PhpCodeSenseExtractor"/>.</summary>
        private ICodeSenseNodeInfo _context;

        /// <summary>
        /// Built in Setup from the current naming scope and used to tell whether a node's name is
        /// already imported.
        /// </summary>
        public NamingContextLookup NamingContextLookup { get; private set; }

        /// <summary>
        /// Whether the items were inserted after the dollar sign.
        /// The exact character (<c>$*</c>) is about to be completed.
        /// </summary>
        public bool IsDollarPrefixed { get; private set; }

        public AutoImportOption AutoImport { get; private set; }

        public CompletionFlags _flags { get; private set; }

        public ITextProjection Projection { get; private set; }

        public IProject ContainingProject { get; private set; }

        public Range? NameRangeInSource { get; private set; }

        /// <summary>
        /// Computed completion item.
        /// </summary>
        public ValueList<CompletionItem> CompletionItems => new ValueList<CompletionItem>(_items_array, _items_count);

        /// <summary>Amount of items supplied by the execution.</summary>
        public int Count => _items_count;

        /// <summary>
        /// Gets resolved and grouped nodes.
        /// </summary>
        internal IReadOnlyList<NodeItem> CompletionNodes => _nodes;

        /// <summary>
        /// Actual amount of completion items.
        /// </summary>
        private int _items_count = 0;

        /// <summary>
        /// Storage for completion items.
        /// </summary>
        private CompletionItem[] _items_array = ArrayPool<CompletionItem>.Shared.Rent(128);

        public PhpCompletionContext(PhpLanguageServer host)
        {
            _host = host;
        }

        CodeSenseContext ICodeSenseNodeInfo.Context => _context.Context;

        public NodeUsage Usage => _context.Usage;

        Expression ICodeSenseNodeInfo.IsMemberOf => _context.IsMemberOf;

        Expression ICodeSenseNodeInfo.ArrayExpression => _context.ArrayExpression;

        public Span NameSpan => _context.NameSpan;

        string[] ICodeSenseNodeInfo.Expected => _context.Expected;

        HashSet<string> ICodeSenseNodeInfo.Except => _context.Except;

        IFileInfo INodeInfo.File => ((INodeInfo)_context).File;

        ILangElement INodeInfo.Scope => ((INodeInfo)_context).Scope;

        string INodeInfo.ElementName => ((INodeInfo)_context).ElementName;

        public Span ElementSpan => ((INodeInfo)_context).ElementSpan;

        NodeKind INodeInfo.NodeKind => ((INodeInfo)_context).NodeKind;

        IList<QualifiedName> INodeInfo.TypeNames => ((INodeInfo)_context).TypeNames;

        /// <summary>
        /// Returns this context itself rather than a derived one, so the passed info is ignored.
        /// </summary>
        ICodeSenseNodeInfo ICodeSenseNodeInfo.With(INodeInfo info)
        {
            return this;
        }

        private void Setup(ICodeSenseNodeInfo context, ITextProjection projection, bool isDollarPrefixed, AutoImportOption autoImport, CompletionFlags flags)
        {
            // The context is stored first because the naming lookup and later properties are
            // derived from it.
            _context = context ?? throw new ArgumentNullException("context");

            NamingContextLookup = NamingContextLookup.Create(_context.Context.Naming);

            _flags = flags;

            Projection = projection ?? throw new ArgumentNullException("projection");

            ContainingProject = ((INodeInfo)context).File.Project;

            IsDollarPrefixed = isDollarPrefixed;

            AutoImport = autoImport;

            // A name span that cannot be mapped back to the source document leaves the range null.
            NameRangeInSource = projection.MapToSourceDocumentRange(context.NameSpan, true).DefaultToNull();
        }

        /// <summary>
        /// Computes completion items according to a set of passed options. Read-only reentrant.
        /// </summary>
        /// <param name="options">Options that will be used to compute completion items.
        /// Server identity is not modified at all. Current items will be lost and recomputed.</param>
        public void Resolve(ICodeSenseNodeInfo info, INodesCollection collection, PhpSourceUnit unit, int offset, ServerOptions options, CompletionFlags flags)
        {
            if (info == null) throw new ArgumentNullException("info");

            if (unit == null) throw new ArgumentNullException("unit");

            // $ symbol completion
            var is_dollar_prefixed =
                   info.ElementName != null
                && info.ElementName.Length + 1 == info.NameSpan.Length
                && info.File.GetSourceUnit() is { Code: { } code }
                && info.NameSpan.Length > 0
                && code.CurrentSnapshot.GetTextAsSpan(info.NameSpan)[0] == '$';

            IEnumerable<INode> nodes = NodeCompletion.CompleteNodes(collection, info)
                .Where(s_IsUserVisible);

            var expected = NodeCompletion.CollectExpectedNodes(info, out var exactMatch);
            if (expected.Count != 0)
            {
                // An exact match replaces the general candidates with the expected nodes;
                // otherwise the expected nodes are appended to them.
                nodes = exactMatch
                    ? expected
                    : nodes.Concat(expected);
            }

            // Nodes are grouped before Setup runs, and duplicates are resolved by the auto-import
            // policy so that each name yields a single item.
            _nodes.PopulateNodes(
                nodes,
                info,
                DuplicityHandling(options, info),
                false);

            // setup items
            Setup(info, unit.Code.Projection, is_dollar_prefixed, options.ResolveAutoImport(info.Usage), flags);

            PopulateCompletionItems();
        }

        /// <summary>
        /// Turns the resolved nodes into completion items. Each item keeps the index of its node
        /// in <c>data</c>, so <see cref="GetFullCompletionItem"/> finds the node again. Names in a
        /// use clause are matched on their qualified name, PHPDoc tags replace the typed tag; an
        /// item reset to default (a hidden deprecated node) is left out.
        /// </summary>
        private void PopulateCompletionItems()
        {
            var usage = _context.Usage;

            _items_count = ParallelCollect.Invoke(_nodes.Nodes, ref _items_array, (NodeItem node, long index, Action<CompletionItem> add) =>
            {
                var item = (usage & NodeUsage.Use) != 0 ? this.GetNodeCompletion_Use(node)
                    : (usage & NodeUsage.PHPDoc) != 0 ? this.GetNodeCompletion_PHPDoc(node)
                    : this.GetNodeCompletion(node);

                if (item.Label != null)
                {
                    item.data = (int)index;
                    add(item);
                }
            });
        }

        /// <summary>
        /// Sets tag completion items.
        /// </summary>
        internal void ResolveBladeCompletionItems(IFileInfo containingFile, PhpSourceUnit unit, Span range, IEnumerable<CompletionItem> items)
        {
            // Template items have no node context, so the node list and counters are reset; items
            // from an earlier Resolve cannot be resolved against this state afterwards.
            this._context = null;
            this._items_count = 0;
            this._nodes.Clear();
            this.IsDollarPrefixed = false;
            this.Projection = unit.Code.Projection;
            this.ContainingProject = containingFile.Project;
            this.NameRangeInSource = range.ToRange(unit.Code.SourceSnapshot);

            // add results
            this._items_count = ParallelCollect.Invoke(items, ref _items_array, (CompletionItem item, long index, Action<CompletionItem> add) =>
            {
                // Plain-text items and texts containing ':' are given a text edit over the whole
                // name range so the typed prefix, such as a partial namespace or alias, is
                // replaced rather than appended to.
                if (item.InsertTextFormat == InsertTextFormat.PlainText || (item.TextEditText != null && item.TextEditText.IndexOf(':') >= 0))
                {
                    // use text edit to make sure the "prefix" gets replaced
                    // namespace aliases, partial namespaces
                    item.TextEdit ??= new TextEdit(NameRangeInSource.GetValueOrDefault(), item.TextEditText ?? item.Label);
                    item.TextEditText = null;
                }

                add(item);
            });
        }

        private static NodeCompletionList.DuplicityHandling DuplicityHandling(ServerOptions options, ICodeSenseNodeInfo info)
        {
            var autoimport = options.ResolveAutoImport(info.Usage);

            if (autoimport is AutoImportOption.NewLine or AutoImportOption.AutoImport or AutoImportOption.AutoImportAndCreateGroups)
            {
                // only one using statement can be added:
                if (info.Usage != NodeUsage.IsTypeMember)
                {
                    return NodeCompletionList.DuplicityHandling.Last; // "bar" vs "Foo\bar"
                }
            }

            return NodeCompletionList.DuplicityHandling.First;
        }

        /// <summary>
        /// Gets completion item details (or passed item) which completes required member.
        /// </summary>
        /// <param name="item">Item with <see cref="CompletionItem.Data"/> to resolve to full completion item.</param>
        /// <returns>Item with documentation, etc, or the passed item.</returns>
        public CompletionItem GetFullCompletionItem(ref CompletionItem item, ServerOptions options)
        {
            if (item.data == null)
                return item;

            int data = item.data.Value; // node index

            // The item's data is an index into this node list, so a resolve request only matches
            // the list built by the most recent Resolve; indexes outside it yield a default item
            // instead of the passed one.
            var set = _nodes.Nodes;
            if (data >= 0 && data < set.Count)
            {
                var ni = set[data];
                var node = ni.Node;

                string md_text = string.Empty;

                if (NodeUtils.GetNodeHover(_host,
                    _context,
                    node,
                    null,
                    out var cs_value,
                    out var short_description,
                    true,
                    true,
                    options.HoverFullParameterTypeName,
                    false,
                    false,
                    true))
                {
                    // Hover text is shown as a code block of the symbol followed by its short
                    // description; if no hover is found the documentation is an empty markdown
                    // string.
                    md_text = $"""
                            ```phpx
                            {cs_value.Value}
                            ```

                            {short_description}
                            """;
                }

                item.Documentation = MarkupContent.CreateMd(md_text);

                // text:
                if (item.InsertTextFormat == InsertTextFormat.Snippet && item.TextEditText == null && item.TextEdit == null)
                {
                    // It is not possible to set "$0" without using text edit when the item starts with keyword.
                    CompletionUtils.HandleCompletionText(ref item, ni, this);
                }

                if (node is INodeWithQualifiedName nwqn && node.Kind.TryGetAliasKind(out var alik))
                {
                    // Names already imported in the current naming scope, or shown with a global
                    // qualifier, need neither an import statement nor qualification.
                    if (!NamingContextLookup.IsImportedInNaming(ni.Node) &&
                        (ni.DisplayFlags & NodeItem.Flags.FullyQualify) == 0)
                    {
                        var naming = _context.Context.Naming;

                        switch (AutoImport)
                        {
                            case AutoImportOption.AutoImport:
                            case AutoImportOption.AutoImportAndCreateGroups:
                                if (naming != null && naming.Aliases != null && naming.Aliases.TryGetValue(new Alias(nwqn.QualifiedName.Name, alik), out var resolved))
                                {
                                    // The short name already maps to exactly this qualified name,
                                    // so the label alone resolves correctly and the item is
                                    // returned unchanged.
                                    if (resolved == nwqn.QualifiedName)
                                    {
                                        // fully qualification already imported
                                        // return as is
                                        break;
                                    }
                                    else
                                    {
                                        // name is used for something else, fall through to FQN
                                    }
                                }
                                else if (_context.Context.TypeDecl != null && _context.Context.TypeDecl.Name.Name.Equals(nwqn.QualifiedName.Name))
                                {
                                    // using declaration will conflict with current type declaration's name, fall through to FQN
                                }
                                else
                                {
                                    // not used in current naming scope and there is no conflict,
                                    // add "use" statement

                                    var edit = CodeActionsHelper.UseStatementEdit(Projection,
                                        ContainingProject,
                                        _context.File,
                                        _context.Context.TokensPosition,
                                        nwqn.QualifiedName,
                                        alik,
                                        options.SortUsesFlags);

                                    // An import edit may not be produced; then the item is left
                                    // without additional edits and without the auto-import label
                                    // detail.
                                    if (edit != null)
                                    {
                                        item.AdditionalTextEdits = new[] { edit };

                                        item.LabelDetails = item.LabelDetails.With(string.Format(Resources.Resources.AutoImportDetail, nwqn.QualifiedName.ToString()));
                                    }
                                    break;
                                }
                                // Reached when the alias name is already taken by a different name
                                // or clashes with the enclosing type's name; the item then falls
                                // back to writing the fully qualified name.
                                goto case AutoImportOption.FQN;

                            case AutoImportOption.FQN:
                                {
                                    // add FQN into the text or text edit

                                    string prefix = nwqn.QualifiedName.Namespaces.Length == 0
                                        ? string.Empty
                                        : nwqn.QualifiedName.NamespacePhpName + "\\";

                                    if (item.TextEdit != null)
                                    {
                                        // The leading backslash makes the inserted name fully
                                        // qualified. For namespace Foo\Bar and label Baz the text
                                        // becomes "\Foo\Bar\Baz"; for a global name the prefix is
                                        // empty and it becomes "\Baz".
                                        item.TextEdit.NewText = $"\\{prefix}{item.TextEdit.NewText}";
                                    }
                                    else
                                    {
                                        item.TextEditText = $"\\{prefix}{item.TextEditText ?? item.Label}";
                                    }

                                    item.LabelDetails = item.LabelDetails.With(string.Format(Resources.Resources.AutoFqnDetail, nwqn.QualifiedName.ToString()));
                                }
                                break;

                            default:
                                break;
                        }
                    }
                }
            }
            else
            {
                return default;
            }

            return item;
        }

        static readonly Func<INode, bool> s_IsUserVisible = node => node.IsUserVisible();
    }
}
