/*
 * Presents the types and functions declared in PHP files, and their fields, constants and methods,
 * as nodes in the Visual Studio code graph. BeginGetGraphData sends each request either to a check
 * that only sets whether a node has children or to a contains expansion that builds child nodes
 * level by level. File and member nodes are remembered together with weak references to the graph
 * context that asked for them. When either parse source reports a new AST for a remembered file,
 * the file node's file info is replaced and the request is run again against that node, so new
 * declarations appear and deleted ones are dropped. Navigation opens the source span stored on a
 * member node.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.GraphModel.Schemas;
using Microsoft.VisualStudio.Language.Intellisense;
using Renvilia.PHP.Syntax.Ast;
using PHP.VisualStudio.Language.Navigation;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Ast;

namespace PHP.VisualStudio.Language.Progression
{
    [Export(typeof(IGraphProvider))]
    internal class PhpNodeProvider : IGraphProvider, IGraphNodeBrowsablePropertiesProvider, IGraphNavigateToItem, IGraphProviderRankableExtension, IDisposable
    {
        /// <summary>
        /// Files with these extensions are never expanded or tracked. The lookup ignores case, so
        /// "logo.PNG" is skipped while "index.php" is kept. A name with no extension is not in the
        /// set, so it is treated as a PHP candidate.
        /// </summary>
        private static readonly HashSet<string> s_ignoredFileExtensions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".jpg",
                ".png",
                ".js",
                ".css",
                ".tmp",
                ".txt",
                ".ico",
                ".ts",
                ".svg",
                ".jpeg",
                ".json",
                ".md",
                ".gif",
                ".swf"
            };

        /// <summary>
        /// Maps a file's local path, compared without case, to the file's graph node and a weak
        /// reference to the requesting context. OnAstParsed reads it, and drops an entry once its
        /// context is gone or cancelled.
        /// </summary>
        private readonly ConcurrentDictionary<string, TrackedContext> _trackedFiles =
            new ConcurrentDictionary<string, TrackedContext>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Maps a member node's id to the context that asked about it. ContainsGraphQuery expands
        /// nodes below the first level only when they have an entry here whose context is still
        /// alive.
        /// </summary>
        private readonly ConcurrentDictionary<GraphNodeId, WeakReference<IGraphContext>> _trackedNodes =
                new ConcurrentDictionary<GraphNodeId, WeakReference<IGraphContext>>();

        private readonly IProjectManagerService _projectmanager;
        private readonly IGlyphService _glyphService;

        #region Construction

        /// <summary>
        /// Both parse notifications go through OnAstParsed. They come from a singleton and a static
        /// event, so the handlers keep this provider reachable until Dispose detaches them.
        /// </summary>
        [System.ComponentModel.Composition.ImportingConstructor]
        public PhpNodeProvider(IGlyphService glyphService, IProjectManagerService projectmanager)
        {
            _glyphService = glyphService;
            _projectmanager = projectmanager;

            // events:
            ProcessPhpQueue.Instance.OnParsedCode += Tasks_OnParsedCode;
            AstProvider.AstParsed += AstProvider_AstParsed;

            NodeExtensions.Icons.RegisterImages(_glyphService);
        }

        void IDisposable.Dispose()
        {
            ProcessPhpQueue.Instance.OnParsedCode -= Tasks_OnParsedCode;
            AstProvider.AstParsed -= AstProvider_AstParsed;
        }

        /// <summary>
        /// A parsed unit without an AST carries nothing to show and is ignored.
        /// </summary>
        private void Tasks_OnParsedCode(object? sender, SourceUnit unit)
        {
            if (unit.Ast != null)
            {
                this.OnAstParsed(unit.FilePath, unit.Ast);
            }
        }

        /// <summary>
        /// The file path is taken from the AST's own source unit, because this event supplies no
        /// path.
        /// </summary>
        private void AstProvider_AstParsed(object? sender, GlobalCode? ast)
        {
            if (ast != null)
            {
                this.OnAstParsed(ast.ContainingSourceUnit.FilePath, ast);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Only files that an earlier graph request tracked are refreshed. If the weak reference no
        /// longer resolves, or the context was cancelled, the entry is removed instead, so a closed
        /// view stops receiving updates. A null AST leaves a live entry untouched.
        /// </summary>
        private void OnAstParsed(string fname, GlobalCode? ast)
        {
            if (_trackedFiles.TryGetValue(fname, out var context))
            {
                if (context.Context.TryGetTarget(out var ctx) && ctx != null && !ctx.CancelToken.IsCancellationRequested)
                {
                    if (ast != null)
                    {
                        var finfo = GlobalCodeNode.GetNode(ast);

                        // Locking the context keeps this background refresh from interleaving with
                        // BeginGetGraphData, which takes the same lock.
                        lock (ctx)
                        {
                            // Disable keeps this background refresh out of the undo history.
                            using (var scope = ctx.Graph.BeginUpdate(null, "File Changed", UndoOption.Disable))
                            {
                                // The new file info is stored before the rerun, so SetupFileInfo
                                // returns it instead of asking the project manager for the older
                                // one.
                                context.Node.SetValue<IFileInfo>(PhpNodeScheme.PhpFileInfoProperty, finfo);
                                try
                                {
                                    // Any exception from the rerun, including cancellation, is
                                    // swallowed here, and the scope is then left without Complete.
                                    SetupNode(ctx, context.Node);
                                    scope.Complete();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                else
                {
                    // context released or cancelled:
                    _trackedFiles.TryRemove(fname, out _);
                }
            }
        }

        /// <summary>
        /// Held by value in the dictionary. The context is referenced weakly so that tracking alone
        /// does not keep a closed graph view alive.
        /// </summary>
        private struct TrackedContext
        {
            public WeakReference<IGraphContext> Context { get; set; }
            public GraphNode Node { get; set; }
        }

        /// <summary>
        /// A later request for the same file replaces the earlier entry, so only the most recent
        /// context gets refreshes.
        /// </summary>
        private void TrackContext(string fname, IGraphContext context, GraphNode node)
        {
            _trackedFiles[fname] = new TrackedContext
            {
                Context = new WeakReference<IGraphContext>(context),
                Node = node
            };

            context.Canceled += Context_Canceled;
        }

        private void TrackContext(GraphNode child, IGraphContext context)
        {
            _trackedNodes[child.Id] = new WeakReference<IGraphContext>(context);
        }

        private void Context_Canceled(object? sender, EventArgs e)
        {
            // context was canceled
        }

        #endregion

        #region Public Interface

        // IGraphProvider
        //
        Graph IGraphProvider.Schema => null!;

        void IGraphProvider.BeginGetGraphData(IGraphContext context)
        {
            if (context.CancelToken.IsCancellationRequested)
            {
                return;
            }

            lock (context)
            {
                using (GraphTransactionScope scope = new GraphTransactionScope())
                {
                    this.SetupNode(context);
                    scope.Complete();
                }
            }

            context.OnCompleted();
        }

        /// <summary>
        /// True for a self request asking only whether a node has children, which is what decides
        /// if an expander is shown.
        /// </summary>
        private static bool AsksContainsChildren(IGraphContext context)
        {
            return context.Direction == GraphContextDirection.Self &&
                context.RequestedProperties.Contains(DgmlNodeProperties.ContainsChildren);
        }

        /// <summary>
        /// True for an explicit contains request, or a target request limited to contains links.
        /// SetupNode checks this first, so a request matching both predicates is treated as a
        /// contains expansion.
        /// </summary>
        private static bool AsksContainingNodes(IGraphContext context)
        {
            return context.Direction == GraphContextDirection.Contains ||
                (context.Direction == GraphContextDirection.Target &&
                context.LinkCategories.Contains(CodeLinkCategories.Contains));
        }

        /// <summary>
        /// True when the file's AST declares at least one type or function. A null file info or a
        /// null AST gives false.
        /// </summary>
        private static bool HasChildren(IFileInfo? finfo)
        {
            return finfo != null && finfo.Ast != null &&
                (AstHelpers.GetDeclaredTypes(finfo.Ast).Length > 0 ||
                AstHelpers.GetDeclaredFunctions(finfo.Ast).Length > 0);
        }

        /// <summary>
        /// Only type nodes can have children, and only when they have at least one method, field or
        /// constant. Any other kind of node gives false.
        /// </summary>
        private static bool HasChildren(INode? node)
        {
            return node is ITypeNode type &&
                (type.Methods.Any() || type.Fields.Any() || type.Constants.Any());
        }

        /// <summary>
        /// Lists a file's types first, then its functions. A null file info yields an empty
        /// sequence, so a contains pass gives the file no children.
        /// </summary>
        private IEnumerable<INode> GetContainedSymbols(IFileInfo? finfo)
        {
            if (finfo != null)
            {
                return finfo.Types.ConcatSafe<INode>(finfo.Functions);
            }

            return ArrayUtils<INode>.Empty;
        }

        /// <summary>
        /// Lists a type's fields, then its constants, then its methods. Any non-type node yields
        /// nothing.
        /// </summary>
        private IEnumerable<INode> GetContainedSymbols(INode? node)
        {
            return (node is ITypeNode type) ? type.Fields.ConcatSafe<INode>(type.Constants).ConcatSafe(type.Methods) : ArrayUtils<INode>.Empty;
        }

        /// <summary>
        /// Uses the file info cached on the node first. Otherwise it asks the project manager by
        /// the node's local path and caches a non-null result, so later queries skip that lookup.
        /// </summary>
        private IFileInfo? SetupFileInfo(GraphNode n)
        {
            IFileInfo? finfo = n.GetValue<IFileInfo>(PhpNodeScheme.PhpFileInfoProperty);

            if (finfo == null)
            {
                if ((finfo = _projectmanager.TryGetFileInfo(n.GetNodeUri().LocalPath)) != null)
                {
                    n.SetValue(PhpNodeScheme.PhpFileInfoProperty, finfo);
                }
            }

            return finfo;
        }

        /// <summary>
        /// Used by the refresh. A fixed depth of 3 covers file, then types and functions, then
        /// members, instead of the depth the original request asked for.
        /// </summary>
        private void SetupNode(IGraphContext context, GraphNode n)
        {
            if (AsksContainingNodes(context))
            {
                this.ContainsGraphQuery(context, 3, new HashSet<GraphNode> { n }, context.CancelToken);
            }
            else if (AsksContainsChildren(context))
            {
                this.HasChildenGraphQuery(context, new HashSet<GraphNode> { n }, context.CancelToken);
            }
        }

        private void SetupNode(IGraphContext context)
        {
            if (AsksContainingNodes(context))
            {
                this.ContainsGraphQuery(context, context.LinkDepth, context.InputNodes, context.CancelToken);
            }
            else if (AsksContainsChildren(context))
            {
                this.HasChildenGraphQuery(context, context.InputNodes, context.CancelToken);
            }
        }

        private static bool IsIgnoredFile(string? fname) =>
            string.IsNullOrEmpty(fname) || s_ignoredFileExtensions.Contains(Path.GetExtension(fname));

        private bool IsTrackedFile(string? fname) => IsIgnoredFile(fname) == false;

        /// <summary>
        /// Sets ContainsChildren on file nodes and PHP member nodes and leaves all other nodes
        /// unchanged. Cancellation throws out of the loop and leaves the remaining nodes
        /// unprocessed.
        /// </summary>
        private void HasChildenGraphQuery(IGraphContext context, /*in*/ ISet<GraphNode> set, CancellationToken cancellationToken)
        {
            Debug.WriteLine($"PhpNodeProvider:HasChildenGraphQuery #nodes = {set.Count} - '{string.Join(", ", set.Select(GraphNodeExtension.NodeLabel))}'");

            foreach (var n in set)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (n.HasCategory(CodeNodeCategories.ProjectItem))
                {
                    string fname = n.GetNodeUri().LocalPath;
                    if (IsTrackedFile(fname))
                    {
                        // Files are tracked here even if the context did not ask for change
                        // tracking, unlike in ContainsGraphQuery.
                        this.TrackContext(fname, context, n);

                        var finfo = this.SetupFileInfo(n);
                        n[DgmlNodeProperties.ContainsChildren] = HasChildren(finfo);
                    }
                }
                else if (n.HasValue(PhpNodeScheme.NodeProperty))
                {
                    this.TrackContext(n, context);

                    var node = n.GetValue<INode>(PhpNodeScheme.NodeProperty);
                    n[DgmlNodeProperties.ContainsChildren] = HasChildren(node);
                }
            }
        }

        /// <summary>
        /// Breadth-first expansion: set is the current level, and each level's fresh children
        /// become the next level. For example, with max_depth 2 and a file as input, depth 0 adds
        /// class A and function f. Depth 1 then expands A only if A has a live entry in
        /// _trackedNodes.
        /// </summary>
        private void ContainsGraphQuery(IGraphContext context, int max_depth, /*in*/ ISet<GraphNode> set, CancellationToken cancellationToken)
        {
            Debug.WriteLine($"PhpNodeProvider:ContainsGraphQuery #nodes = {set.Count} - '{string.Join(", ", set.Select(GraphNodeExtension.NodeLabel))}'");

            for (var depth = 0; depth < max_depth; depth++)
            {
                // The comparer decides node identity here. A child already added for an earlier
                // parent at this level is not added or linked again.
                HashSet<GraphNode> new_set = new HashSet<GraphNode>(GraphNodeEqualityComparer.Singleton);   // parameter set for next iteration

                foreach (var n in set)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Input nodes are always expanded with the request's context. A deeper node is
                    // expanded only if it was tracked earlier, and the parameter context is then
                    // replaced by that tracked context for the rest of the pass. Children created
                    // at depth 0 are not tracked here, so they expand only if another request
                    // already tracked them.
                    if (depth == 0 || (_trackedNodes.TryGetValue(n.Id, out var ctx_ref) && ctx_ref.TryGetTarget(out context)))
                    {
                        // A scratch graph that holds only the nodes and links produced for n in
                        // this pass. It is compared with oldLinks and then merged into the
                        // context's graph.
                        var graph = new Graph();
                        // Snapshot this node's contains links before it is expanded. After the new
                        // children are built, any old link whose target or link is not in the fresh
                        // result counts as stale and is removed, so re-parsing a file drops
                        // declarations that were deleted.
                        var oldLinks = new HashSet<GraphLink>(n.OutgoingLinks.Where(l => l.HasCategory(GraphCommonSchema.Contains)));
                        IEnumerable<INode> contained_nodes;

                        if (n.HasCategory(CodeNodeCategories.ProjectItem))
                        {
                            string fname = n.GetNodeUri().LocalPath;
                            if (IsTrackedFile(fname) == false)
                            {
                                continue;
                            }

                            // Files are registered for refreshes only when the context asked to
                            // track changes, as the Contains command from GetCommands does.
                            if (context.TrackChanges)
                            {
                                this.TrackContext(fname, context, n);
                            }

                            // If no file info can be found, nothing is listed, and every old
                            // contains link of the file is then treated as stale.
                            var finfo = this.SetupFileInfo(n);
                            contained_nodes = this.GetContainedSymbols(finfo);
                        }
                        else if (n.HasValue(PhpNodeScheme.NodeProperty))
                        {
                            var node = n.GetValue<INode>(PhpNodeScheme.NodeProperty);

                            contained_nodes = this.GetContainedSymbols(node);

                            // Only member nodes passed in as input are tracked. Deeper levels were
                            // either tracked earlier or skipped by the check above.
                            if (depth == 0 && context.TrackChanges)
                            {
                                this.TrackContext(n, context);
                            }
                        }
                        else
                        {
                            continue;
                        }

                        var has_children = false;

                        foreach (var node in contained_nodes)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // AddNode returns null for node kinds it does not represent. Those
                            // symbols are silently left out.
                            var node_contained = AddNode(context, n, node);
                            if (node_contained != null && new_set.Add(node_contained))
                            {
                                var link = context.Graph.Links.GetOrCreate(n, node_contained);
                                link.AddCategory(GraphCommonSchema.Contains);

                                graph.Nodes.Add(node_contained);
                                graph.Links.Add(link);
                                has_children = true;
                            }
                        }

                        // Reflects only what this pass produced, so a file whose last declaration
                        // was deleted loses its expander.
                        n[DgmlNodeProperties.ContainsChildren] = has_children;

                        List<GraphNode>? removed_nodes = null;

                        // remove nodes contained:
                        foreach (var link in oldLinks)
                        {
                            // Only the old contains links from n are checked.
                            // Targets not produced for n in this pass are removed along with their
                            // tracking entries.
                            if (graph.Nodes.Contains(link.Target) == false)
                            {
                                if (removed_nodes == null) { removed_nodes = new List<GraphNode>(); }
                                removed_nodes.Add(link.Target);
                            }

                            if (graph.Links.Contains(link) == false)
                            {
                                context.Graph.Links.Remove(link);
                            }
                        }

                        // For each stale target, the node is removed from the outputs and the
                        // graph, and its tracking entry is dropped. This stops a later refresh
                        // from trying to expand a member that no longer exists.
                        if (removed_nodes != null)
                        {
                            foreach (var node in removed_nodes)
                            {
                                context.OutputNodes.Remove(node);
                                context.Graph.Nodes.Remove(node);
                                _trackedNodes.TryRemove(node.Id, out _);
                                node.Remove();
                            }
                        }

                        // updated state:
                        context.OutputNodes.UnionWith(graph.Nodes);
                        context.Graph.Merge(graph);
                    }
                }

                // Nodes skipped with continue add nothing, so the expansion stops on branches that
                // cannot be expanded.
                set = new_set;
            }
        }

        /// <summary>
        /// Builds a label such as "$count", followed by ": " and the short type name when the
        /// expected type is neither any type nor void.
        /// </summary>
        private static string GetNodeLabel(IFieldNode p)
        {
            var label = $"${p.Name}";

            var ctx = new TypeRefContext();
            var tdesc = p.GetExpectedType(ctx, null, true);
            if (!tdesc.IsAnyType && !tdesc.IsVoid)
            {
                label += ": " + ctx.ToString(tdesc, preferShortTypeNames: true, nullTypeSyntax: default(TypeRefContext.NullTypeSyntax));
            }

            return label;
        }

        /// <summary>
        /// Appends ": " and the known type text only when it is not empty. Otherwise the label is
        /// the bare constant name.
        /// </summary>
        private static string GetNodeLabel(IConstantNode c)
        {
            var label = c.Name;

            var type = c.KnownType;
            if (!string.IsNullOrEmpty(type))
            {
                label += ": " + type;
            }

            return label;
        }

        /// <summary>
        /// Each id is nested under the parent's id with a kind prefix (f:, t:, p:, c:), so a
        /// function and a type with the same name under one parent stay distinct. GetOrCreate
        /// returns the existing node for a repeated id, so re-expansion updates members in place
        /// and their links survive the stale-link check. Any other node kind gives null.
        /// </summary>
        private GraphNode? GetOrCreateNode(IGraphContext context, GraphNodeId parentId, INode node)
        {

            if (node is IFunctionNode func)
            {
                var nodeId = GraphNodeId.GetNested(parentId, GraphNodeId.GetPartial(CodeGraphNodeIdName.Member, $"f:{func.Name}"));
                var n = context.Graph.Nodes.GetOrCreate(nodeId);
                n.Label = FunctionHelpers.HeaderString(func,
                    functionKeyword: false,
                    default(TypeHintKind), TypeHintKind.ParameterTypePlusReturn);

                n.AddCategory(CodeNodeCategories.Method);
                n.AddCategory(PhpNodeScheme.PhpFunctionCategory);

                n[DgmlNodeProperties.ContainsChildren] = false;
                n[DgmlNodeProperties.Icon] = NodeExtensions.Icons.ResolveIcon(func);
                return n;
            }

            if (node is ITypeNode type)
            {
                var nodeId = GraphNodeId.GetNested(parentId, GraphNodeId.GetPartial(CodeGraphNodeIdName.Member, $"t:{type.Name}"));
                var n = context.Graph.Nodes.GetOrCreate(nodeId);
                n.Label = type.QualifiedName.Name.Value;

                n.AddCategory(CodeNodeCategories.Type);
                n.AddCategory(PhpNodeScheme.PhpTypeCategory);

                n[DgmlNodeProperties.ContainsChildren] = HasChildren(type);
                // Any type that is not an interface gets the class icon.
                n[DgmlNodeProperties.Icon] = type.IsInterface ? "Interface" : "Class";
                return n;
            }

            if (node is IFieldNode field)
            {
                var nodeId = GraphNodeId.GetNested(parentId, GraphNodeId.GetPartial(CodeGraphNodeIdName.Member, $"p:{field.Name}"));
                var n = context.Graph.Nodes.GetOrCreate(nodeId);
                n.Label = GetNodeLabel(field);

                n.AddCategory(CodeNodeCategories.Property);
                n.AddCategory(PhpNodeScheme.PhpPropertyCategory);

                n[DgmlNodeProperties.ContainsChildren] = false;
                n[DgmlNodeProperties.Icon] = NodeExtensions.Icons.ResolveIcon(field);
                return n;
            }

            if (node is IConstantNode constant)
            {
                var nodeId = GraphNodeId.GetNested(parentId, GraphNodeId.GetPartial(CodeGraphNodeIdName.Member, $"c:{constant.Name}"));
                var n = context.Graph.Nodes.GetOrCreate(nodeId);
                n.Label = GetNodeLabel(constant);

                n.AddCategory(CodeNodeCategories.Field);
                n.AddCategory(PhpNodeScheme.PhpConstantCategory);

                n[DgmlNodeProperties.ContainsChildren] = false;
                n[DgmlNodeProperties.Icon] = NodeExtensions.Icons.ResolveIcon(constant);
                return n;
            }

            return null;
        }

        /// <summary>
        /// The stored INode is what the children checks, the contains expansion, GetExtension and
        /// NavigateTo read back later from the graph node.
        /// </summary>
        private GraphNode? AddNode(IGraphContext context, GraphNode parent, INode node)
        {
            var n = this.GetOrCreateNode(context, parent.Id, node);
            if (n != null)
            {
                n.SetValue(PhpNodeScheme.NodeProperty, node);
            }
            return n;
        }

        /// <summary>
        /// Offers the same single contains command whatever nodes are selected. It asks for change
        /// tracking, which makes ContainsGraphQuery register the files it expands.
        /// </summary>
        IEnumerable<GraphCommand> IGraphProvider.GetCommands(IEnumerable<GraphNode> nodes)
        {
            yield return new GraphCommand(
                GraphCommandDefinition.Contains,
                targetCategories: null,
                linkCategories: null,
                trackChanges: true);
        }

        /// <summary>
        /// Navigation is offered only for graph objects that carry a PHP node. The properties
        /// provider is offered for every object. Any other extension type gets default(T).
        /// </summary>
        T IGraphProvider.GetExtension<T>(GraphObject graphObject, T previous)
        {
            if (typeof(T) == typeof(IGraphNavigateToItem) && graphObject.HasValue(PhpNodeScheme.NodeProperty))
            {
                return ((object)this) as T;
            }
            else if (typeof(T) == typeof(IGraphNodeBrowsablePropertiesProvider))
            {
                return ((object)this) as T;
            }

            return default(T);
        }

        /// <summary>
        /// Navigation happens only when the stored node exposes a source span. The target opens as
        /// a normal document rather than a preview.
        /// </summary>
        void IGraphNavigateToItem.NavigateTo(GraphObject? graphObject)
        {
            if (graphObject != null && graphObject[PhpNodeScheme.NodeProperty] is INodeWithSpan spannable)
            {
                NavigationHelpers.NavigateTo(spannable.NodeSpan, preview: false);
            }
        }

        // IGraphProviderRankableExtension
        int IGraphProviderRankableExtension.GetRank(GraphObject graphObject)
        {
            return 0;   // default
        }

        PropertyDescriptorCollection IGraphNodeBrowsablePropertiesProvider.GetBrowsableProperties(GraphNode node)
        {
            return null!;
        }

        #endregion
    }
}
