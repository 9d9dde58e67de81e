/*
 * Expands .phar project items in code graphs into folder and entry nodes built from the PHAR
 * manifest. BeginGetGraphData marks a PHAR item as expandable via Prepare. For Target queries it
 * runs AddPharNodes on a background task, which resolves the PharProject through EnsurePharProject
 * and adds children through AddChildNodes and the Ensure*Node helpers. Each new node stores its
 * PharProject in PharProjectProperty, so deeper folders expand without another lookup. The
 * looking-up context is kept weakly in _trackedFiles by PHAR path, and
 * PharGraphProvider_OnComplete resumes or ends it once ProcessPharFileQueue reports that file.
 */
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.GraphModel.CodeSchema;
using Microsoft.VisualStudio.GraphModel.Schemas;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Phar;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;

namespace PHP.VisualStudio.Language.Progression
{
    [GraphProvider(Name = "PharGraphProvider")]
    internal sealed class PharGraphProvider : IGraphProvider
    {
        readonly IProjectManagerService/*!*/_projectmanager;
        readonly IGlyphService/*!*/_glyphService;
        /// <summary>
        /// Maps a PHAR path to the last context that looked it up; weak references let the contexts
        /// of closed graph windows be collected. Guarded by a lock because EnsurePharProject,
        /// running on a background task, writes it while the completion handler reads it.
        /// </summary>
        readonly Dictionary<string/*!*/, WeakReference<IGraphContext>/*!*/> _trackedFiles = new Dictionary<string, WeakReference<IGraphContext>>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Besides storing the imports, the constructor hooks ProcessPharFileQueue completion, so
        /// every finished PHAR parse is routed to PharGraphProvider_OnComplete.
        /// </summary>
        [ImportingConstructor]
        public PharGraphProvider(IGlyphService glyphService, IProjectManagerService projectmanager)
        {
            _glyphService = glyphService;
            _projectmanager = projectmanager;

            // subscribe to complete parsing event
            QueueBaseFactory.GetOrCreateQueue<ProcessPharFileQueue>().OnComplete += PharGraphProvider_OnComplete;
        }

        /// <summary>
        /// Only files with a tracked, still-live context matter; all others are ignored. A non-null
        /// Result is stamped on the context's PHAR input nodes and the query reruns, while a null
        /// Result completes the context with no children.
        /// </summary>
        private void PharGraphProvider_OnComplete(object sender, ProcessPharFileQueue.Task phartask)
        {
            // check if the node context exists
            WeakReference<IGraphContext> node;
            lock (_trackedFiles)
            {
                if (!_trackedFiles.TryGetValue(phartask.FileName, out node))
                    return;
            }

            // parse is completed, restart node discovery
            IGraphContext context;
            if (node.TryGetTarget(out context))
            {
                if (phartask.Result != null)
                {
                    // update existing nodes with the PharProject value
                    var pharnodes = context.InputNodes.Where(n => n.HasCategory(PharGraphScheme.PharNodeCategory));
                    foreach (var pharnode in pharnodes)
                    {
                        pharnode.SetValue(PharGraphScheme.PharProjectProperty, phartask.Result);
                    }
                    // The input nodes now carry PharProjectProperty, so the rerun's
                    // EnsurePharProject returns it without asking the project manager.
                    BeginGetGraphData(context);
                }
                else
                {
                    // the phar file is no longer listed as part of the project
                    context.OnCompleted();
                }
            }
        }

        public Graph Schema
        {
            get { return null; }
        }

        public void BeginGetGraphData(IGraphContext context)
        {
            // A cancelled query returns here without calling OnCompleted.
            if (context.CancelToken.IsCancellationRequested)
                return;

            // Contains queries only mark the PHAR item as expandable and then complete at the end;
            // children are added only on the Target path.
            if (context.Direction == GraphContextDirection.Contains)
            {
                // discover project items
                if (context.RequestedProperties.Contains(DgmlNodeProperties.ContainsChildren))
                {
                    this.Prepare(context);
                }
            }
            else if (context.Direction == GraphContextDirection.Target)
            {
                // Update dependency projects
                this.Prepare(context);

                // Prepare has just given a PHAR file item the PHAR category, so a freshly marked
                // item is found here as well as folder and entry nodes. Only the first such input
                // node is expanded.
                var pharnode = context.InputNodes.FirstOrDefault(n => n.HasCategory(PharGraphScheme.PharNodeCategory));
                if (pharnode != null)
                {
                    new Task(() => this.AddPharNodes(context, pharnode)).Start();
                    // Returning skips OnCompleted below; AddPharNodes calls it, or leaves it to
                    // PharGraphProvider_OnComplete.
                    return;
                }
            }

            context.OnCompleted();
        }

        /// <summary>
        /// Only the first input node that IsPharFileNode accepts is marked. Both values are set in
        /// one transaction scope, so they are committed together.
        /// </summary>
        void Prepare(IGraphContext context)
        {
            var node = context.InputNodes.FirstOrDefault(IsPharFileNode);
            if (node != null)
            {
                using (var scope = new GraphTransactionScope())
                {
                    node.SetValue(DgmlNodeProperties.ContainsChildren, true);
                    node.AddCategory(PharGraphScheme.PharNodeCategory);

                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Returns the PharProject cached on the node. Otherwise it asks every project that
        /// implements IProjectWithPharFiles for this path and takes the first non-null answer. The
        /// answer, null included, is stored on the node, and the context is recorded under the path
        /// so a later parse completion can restart the query.
        /// </summary>
        Renvilia.PHP.Nodes.Project.IPharProject EnsurePharProject(IGraphContext context, GraphNode node)
        {
            var phar = node.GetValue<Renvilia.PHP.Nodes.Project.IPharProject>(PharGraphScheme.PharProjectProperty, default(Renvilia.PHP.Nodes.Project.IPharProject));
            if (phar == null)
            {
                var pfilename = node.GetNodeUri().LocalPath;
                if (pfilename != null)   // find the project to which this phar file belongs
                {
                    phar = _projectmanager.Projects.Select(p => (p as PHP.VisualStudio.Language.Nodes.Project.IProjectWithPharFiles)?.GetPharFile(pfilename)).WhereNotNull().FirstOrDefault();

                    node.SetValue(PharGraphScheme.PharProjectProperty, phar);
                    lock (_trackedFiles) // keep weak reference to any requested PHAR file (while DGML window is open to get parse complete event)
                        _trackedFiles[pfilename] = new WeakReference<IGraphContext>(context);
                }
            }

            return phar;
        }

        /// <summary>
        /// Handles three cases. A folder node lists its children from the project already stored on
        /// it, an entry node has none, and anything else is treated as the PHAR file itself, which
        /// needs the images registered and the project resolved first.
        /// </summary>
        void AddPharNodes(IGraphContext context, GraphNode node)
        {
            using (var scope = new GraphTransactionScope())
            {
                try
                {
                    if (node.HasCategory(PharGraphScheme.PharFolderCategory))
                    {
                        this.AddChildNodes(context, node, null);
                    }
                    else if (!node.HasCategory(PharGraphScheme.PharEntryCategory))  // PharEntry category has no childs
                    {
                        NodeExtensions.Icons.RegisterImages(_glyphService);

                        // Ensure the PHAR file is parsed
                        var project = EnsurePharProject(context, node);
                        if (project != null)
                        {
                            this.AddChildNodes(context, node, project as PharProject);
                        }
                        else
                        {
                            // With no project yet, the method returns before OnCompleted, so the
                            // context stays open until PharGraphProvider_OnComplete reruns or
                            // completes it.
                            scope.Complete();
                            return;
                        }
                    }

                    scope.Complete();
                }
                catch
                { }
            }

            // Reached both after a normal run and after an exception, which skips
            // scope.Complete().
            context.OnCompleted();
        }

        /// <summary>
        /// Scope is either <see cref="DgmlNodeProperties.ContainsChildren"/>, <see cref="CodeNodeCategories.Member"/>. <see cref="GraphContextDirection.Contains"/>
        /// </summary>
        /// <param name="context">Graph Context.</param>
        /// <param name="node">Node containing <see cref="CodeGraphNodeIdName.File"/> path.</param>
        /// <param name="pharnode">Optional. If <c>null</c>, lookups <see cref="PharGraphScheme.PharProjectProperty"/> on <paramref name="node"/>.</param>
        void AddChildNodes(IGraphContext context, GraphNode node, PharProject pharnode = null)
        {
            if (pharnode == null)
            {
                // get analysis from the File node
                pharnode = node.GetValue<Renvilia.PHP.Nodes.Project.IPharProject>(PharGraphScheme.PharProjectProperty, default(Renvilia.PHP.Nodes.Project.IPharProject)) as PharProject;
            }

            if (pharnode == null)
            {
                return;
            }

            // node file path
            var nodefilepath = node.GetNodeUri().LocalPath;
            System.Diagnostics.Debug.Assert(nodefilepath.StartsWith(pharnode.PharFilePath, StringComparison.OrdinalIgnoreCase));

            // Gives this node's path inside the PHAR. With PharFilePath C:\lib\a.phar, the PHAR
            // node gives "" and a folder node C:\lib\a.phar\src gives "src".
            var nodefileprefix = nodefilepath.Substring(pharnode.PharFilePath.Length).TrimStart('\\');

            if (nodefileprefix.Length == 0 && !string.IsNullOrEmpty(pharnode.PharFile.StubCode))
            {
                // Entry Script as <NAME>.php file, exists just for IntelliPhp
                this.EnsurePharEntryNode(context, node, pharnode, pharnode.PharFilePath, pharnode.ProjectName + ".php");
            }

            foreach (var e in pharnode.PharFile.Manifest.Entries.Values)
            {
                // An entry qualifies when it has code and its name, with '/' read as '\', starts
                // with the prefix followed by a separator. For prefix "src", "src/a.php" matches
                // while "srcx/a.php" does not. At the root, every entry with code qualifies.
                if (!string.IsNullOrEmpty(e.Code) && e.Name.Replace('/', '\\').StartsWith(nodefileprefix, StringComparison.OrdinalIgnoreCase) &&
                    (nodefileprefix.Length == 0 || (e.Name.Length > nodefileprefix.Length && (e.Name[nodefileprefix.Length] == '/' || e.Name[nodefileprefix.Length] == '\\'))))
                {
                    // entry is under folder:
                    var entryselector = e.Name.Substring(nodefileprefix.Length).TrimStart('\\', '/').Split('\\', '/');  // portion of the name not matching directory prefix

                    // With prefix "src", entry "src/b.php" splits to ["b.php"] and becomes an
                    // entry node at PharFilePath combined with the full entry name. Entry
                    // "src/lib/c.php" splits to ["lib", "c.php"] and yields folder "lib"; later
                    // entries under lib reuse that folder node because EnsurePharFolderNode finds
                    // its id.
                    if (entryselector.Length == 1)
                    {
                        // add file node:
                        this.EnsurePharEntryNode(context, node, pharnode, System.IO.Path.Combine(pharnode.PharFilePath, e.Name));
                    }
                    else if (entryselector.Length > 1)
                    {
                        // add directory node:
                        this.EnsurePharFolderNode(context, node, pharnode, entryselector[0], System.IO.Path.Combine(nodefilepath, entryselector[0]));
                    }
                }
            }
        }

        void EnsurePharEntryNode(IGraphContext context, GraphNode parent, Renvilia.PHP.Nodes.Project.IPharProject pharnode, string filename, string label = null)
        {
            // The id nests the file URI under the parent's id, so a node is unique per parent and
            // path. Finding it already in the graph makes a repeated expansion add nothing.
            var nodeid = GraphNodeId.GetNested(
                parent.Id
                , GraphNodeId.GetPartial(CodeGraphNodeIdName.File, new Uri(filename, UriKind.Absolute)));

            var newnode = context.Graph.Nodes.Get(nodeid);
            if (newnode == null)
            {
                // The label defaults to the file name; the stub entry passes ProjectName + ".php"
                // instead.
                label = label ?? System.IO.Path.GetFileName(filename);

                newnode = context.Graph.Nodes.GetOrCreate(nodeid, label, CodeNodeCategories.Member);
                newnode.SetValue(DgmlNodeProperties.ContainsChildren, false);
                newnode.SetValue(CodeNodeProperties.SourceLocation, new SourceLocation(filename, new Microsoft.VisualStudio.GraphModel.CodeSchema.Position(1, 1)));
                newnode.SetValue(PharGraphScheme.PharProjectProperty, pharnode);
                newnode.SetValue(DgmlNodeProperties.Icon, NodeExtensions.Icons.ResolveIconForFileName(filename));
                newnode.AddCategory(PharGraphScheme.PharEntryCategory);
                newnode.AddCategory(PharGraphScheme.PharNodeCategory);

                context.Graph.Links.GetOrCreate(parent, newnode, "Files", GraphCommonSchema.Contains);
                context.OutputNodes.Add(newnode);
            }
        }

        GraphNode EnsurePharFolderNode(IGraphContext context, GraphNode parent, Renvilia.PHP.Nodes.Project.IPharProject pharnode, string dirname, string fullpath)
        {
            // Built like an entry id but from the folder's path under the parent node, so each
            // distinct folder name gets one node per parent.
            var nodeid = GraphNodeId.GetNested(
                            parent.Id,
                            GraphNodeId.GetPartial(CodeGraphNodeIdName.File, new Uri(fullpath, UriKind.Absolute)));

            var newnode = context.Graph.Nodes.Get(nodeid);

            if (newnode == null)
            {
                newnode = context.Graph.Nodes.GetOrCreate(nodeid, dirname, CodeNodeCategories.Member);
                // Unlike entries, folders are expandable. Their PharProjectProperty lets
                // AddPharNodes expand them without another project lookup.
                newnode.SetValue(DgmlNodeProperties.ContainsChildren, true);
                newnode.SetValue(PharGraphScheme.PharProjectProperty, pharnode);
                newnode.SetValue(DgmlNodeProperties.Icon, NodeExtensions.Icons.Folder);
                newnode.AddCategory(PharGraphScheme.PharFolderCategory);
                newnode.AddCategory(PharGraphScheme.PharNodeCategory);

                context.Graph.Links.GetOrCreate(parent, newnode, "Directories", GraphCommonSchema.Contains);
                context.OutputNodes.Add(newnode);
            }

            return newnode;
        }

        /// <summary>
        /// A PHAR file is a project item whose label Utils.IsPharFile accepts.
        /// </summary>
        internal static bool IsPharFileNode(GraphNode node)
        {
            // *.phar

            return node.HasCategory(CodeNodeCategories.ProjectItem) && Utils.IsPharFile(node.Label);
        }

        public IEnumerable<GraphCommand> GetCommands(IEnumerable<GraphNode> nodes)
        {
            // If any selected node belongs to a PHAR, the Contains command is offered; otherwise
            // no commands are returned.
            if (nodes.Any(n => n.HasCategory(PharGraphScheme.PharNodeCategory)))
            {
                return new[]
                {
                    // Double click navigates to node
                    new GraphCommand(GraphCommandDefinition.Contains, null, null, true),
                };
            }
            else
            {
                return ArrayUtils<GraphCommand>.Empty;
            }
        }

        public T GetExtension<T>(GraphObject graphObject, T previous) where T : class
        {
            // Only entry nodes get a PharGraphNodeNavigator; any other type or node returns null
            // rather than previous.
            if (typeof(T) == typeof(IGraphNavigateToItem))
            {
                // navigate to the source location
                if (graphObject.HasCategory(PharGraphScheme.PharEntryCategory))
                    return new PharGraphNodeNavigator() as T;
            }

            return default(T);
        }
    }
}
