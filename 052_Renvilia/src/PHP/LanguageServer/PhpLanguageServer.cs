/*
 * Runs a PHP language server: it builds the feature providers, routes each document to a workspace
 * project, applies client settings and drives background work. The constructor creates the root
 * "workspace" project, which references an "include_path" project. It also hooks document open,
 * close and change events and starts a one-second periodic worker. That worker pumps project
 * events, parses dirty documents lazily and sends diagnostics for the root project and every
 * external project. EnsureProject picks a project by URI: manual, metadata and special URIs go to
 * a shared "~miscellaneous" project, and "untitled-workspace-" schemes get one project per scheme.
 * The IWorker members form the request loop: wait up to two seconds for a request, then poll until
 * cancellation, a disposed reader or a stopped client ends it.
 */
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Commands;
using Renvilia.PHP.LanguageServer.MCP;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.LSP.Services;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.LSP.Workers;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Immutable;

namespace Renvilia.PHP.LanguageServer
{
    public partial class PhpLanguageServer : CommonLanguageServer, ITextDocumentFactory, IWorker, IDisposable, IWorkspaceHost, IMessageWriterProvider, IPHPDocSetting, IServiceProvider
    {
        #region Constants (common)

        /// <summary>
        /// Comes from the server-wide _cancellation source and is handed to every project created
        /// here and to the MCP worker, so cancelling that one source reaches all of them.
        /// </summary>
        public CancellationToken CancellationToken => _cancellation.Token;

        #endregion

        #region Fields

        /// <summary>
        /// A project used for files that are not part of any workspace (e.g. manual or metadata documents).
        /// </summary>
        private WorkspaceProject TempProject => GetExternalProject("~miscellaneous", _create_external_project_func);
        /// <summary>
        /// Checks for the miscellaneous project without creating it, unlike TempProject; a stored
        /// null counts as absent.
        /// </summary>
        private bool HasTempProject(out WorkspaceProject project)
            => _external_projects.TryGetValue("~miscellaneous", out project) && project != null;

        /// <summary>
        /// Gets external project for given <paramref name="name"/> or creates it.
        /// </summary>
        private WorkspaceProject GetExternalProject(ReadOnlySpan<char> name, Func<string, WorkspaceProject> factory)
        {
            // The factory is copied into a local so that the GetOrAdd lambda below captures it.
            var _func = factory;
            // The span-based alternate lookup finds an existing project without allocating a
            // string for the name. If the dictionary's comparer does not support it, the code
            // falls through to GetOrAdd.
            if (_external_projects.TryGetAlternateLookup<ReadOnlySpan<char>>(out var lookup) && lookup.TryGetValue(name, out var _proj))
            {
                return _proj;
            }

            // Under concurrent callers, ConcurrentDictionary.GetOrAdd may run the factory more
            // than once, but only one project is stored and returned to all of them.
            return _external_projects.GetOrAdd(name.ToString(), (_key) => _func(_key));
        }

        /// <summary>
        /// The root workspace project; every external project created by
        /// _create_external_project_func lists it as a reference.
        /// </summary>
        private readonly WorkspaceProject _project;
        private readonly ServerOptions _options;
        private readonly IServiceProvider _parentServices;
        private readonly TextDocumentCollection _documents;
        private readonly SemanticTokensProvider _semanticTokensProvider;
        private readonly PhpArtifactsProvider _artifactsProvider;
        private readonly SelectionRangeProvider _selectionRangeProvider;
        private readonly ToDoProvider _todoProvider;
        private readonly SymbolSearchService _searchService;
        private readonly IWorkerFactory _workerFactory;
        private readonly PeriodicWorker _periodicWorker;
        private readonly DeepRerank _deepRerank;
        private readonly MCPServerWorker _mcpServer;
        private readonly BladeFeature _blade = new();
        private FeatureUsageFlags _featureUsage;
        /// <summary>
        /// Builds the transient projects for "~miscellaneous" and "untitled-workspace-" schemes; it
        /// is set in the constructor and used by TempProject and EnsureProject.
        /// </summary>
        private readonly Func<string, WorkspaceProject> _create_external_project_func;
        /// <summary>
        /// Created lazily by IncludePathProject; the constructor forces its creation before the
        /// root project exists.
        /// </summary>
        private WorkspaceProject _includePathProject;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly Dictionary<string, CommandHandler> _commands;
        private ICodeLensProvider<CodeLens> _codeLensProvider;
        private IInlayHintsProvider _inlayProvider;
        private ICallHierarchyProvider _callHierarchyProvider;
        private readonly ExcludeCollection _searchExclude = new ExcludeCollection();
        private readonly DirtyDocumentsSet _dirtyDocuments = new DirtyDocumentsSet();
        private PHPDocSnippetSetting _phpDocPackage;
        private readonly PhpCompletionContext _completionContext;
        private readonly FileChangesWorker _fsChangesWorker;
        internal bool HasCommand(string command, out CommandHandler handler)
        {
            // A null command or a null command table yields false, with handler set to null. The
            // lookup ignores case because _commands is built with OrdinalIgnoreCase.
            return (handler = command != null && _commands != null && _commands.TryGetValue(command, out var result) ? result : null) != null;
        }

        /// <summary>
        /// The environment shared by the include-path and external projects: built-in functions,
        /// the default PHP version and automatic short open tags. ProcessPhpVersion replaces it
        /// through UpdatePhpEnvironment.
        /// </summary>
        PhpEnvironment _phpEnv = new PhpEnvironment()
        {
            Id = new PhpEnvironmentId(EnvironmentType.BuiltInFunctions, "Built-in", "PHP", WorkspaceProject.DefaultPhpVersion, null),
            ShortOpenTags = ShortOpenTagEnum.Auto,
        };

        // Additional projects for unrelated workspaces
        private readonly ConcurrentDictionary<string, WorkspaceProject> _external_projects = new(concurrencyLevel: 1, capacity: 1);
        /// <summary>
        /// Starts as LinkedEditingSession.Default, the state used before any linked-editing session
        /// begins.
        /// </summary>
        private LinkedEditingSession _linkedEditingSession = LinkedEditingSession.Default;
        private bool _linkedEditingVariables;

        #endregion

        #region Constructor/Init

        public PhpLanguageServer(ServerOptions serverOptions, CommonMessageReader input, CommonMessageWriter output, IServiceProvider services)
            : base(input, output)
        {
            _options = serverOptions;
            _parentServices = services;

            _inlayProvider = new InlayHintProviderImpl(this);
            _callHierarchyProvider = new CallHierarchyProvider(this);

            _searchService = new SymbolSearchService(this);
            _semanticTokensProvider = new SemanticTokensProvider(this);
            _artifactsProvider = new PhpArtifactsProvider(this);
            _selectionRangeProvider = new SelectionRangeProvider(this, _artifactsProvider);
            _todoProvider = new ToDoProvider();

            _workerFactory = services.GetServiceOrThrow<IWorkerFactory>();
            _documents = new TextDocumentCollection(this, this);
            this._completionContext = new PhpCompletionContext(this);
            _deepRerank = new DeepRerank(this);

            // The lambda reads _project when it is called, not when it is created, so external
            // projects must not be requested before the root project is assigned below. They
            // analyse only opened files, have no Composer nodes and share _phpEnv.
            _create_external_project_func = external_project_name => new(external_project_name, this, [_project], CancellationToken)
            {
                // these projects are transient and their references are not recomputed because they are not affected by any change
                ProblemsAnalysisScope = WorkspaceProject.AnalysisScope.Opened,
                EnableComposerNodesValue = false,
                Environment = _phpEnv,
            };

            // The MCP server is optional; without a configured port it takes a random unused one.
            if (serverOptions.MCP_Server_Enabled)
            {
                try
                {
                    _mcpServer = new MCPServerWorker(this, serverOptions.MCP_Server_Port ?? MCPServerWorker.GetRandomUnusedPort());
                    _workerFactory.StartBackgroundWorker(_mcpServer, CancellationToken);
                }
                catch (Exception ex)
                {
                    // A startup failure is reported to the client and to telemetry, and
                    // construction continues with _mcpServer left null.
                    output.WriteMessage($"Failed to start MCP server: {ex.Message}", MessageType.Error);
                    output.WriteTelemetry(TelemetryParams.Exception(ex, null));
                }
            }

            // Reading IncludePathProject here creates _includePathProject, so the include-path
            // project exists before the root project that references it.
            _project = new WorkspaceProject("workspace", this, [IncludePathProject], CancellationToken)
            {
                EnableComposerNodesValue = serverOptions.EnableComposerNodes,
                IsWasm = serverOptions.IsWasm,
            };
            // When the root project's environment changes, every opened document is processed
            // again.
            _project.EnvironmentChanged += Project_EnvironmentChanged; ;
            // Command names must be unique regardless of case, because ToDictionary throws on
            // duplicate keys.
            _commands = CommandHandler.CollectCommands().ToDictionary(x => x.Command, StringComparer.OrdinalIgnoreCase);
            _documents.DocumentOpened += this.ProcessDocumentOpen;
            _documents.DocumentClosed += this.ProcessDocumentClose;
            _documents.DocumentChanged += this.ProcessDocumentChanges;
            _fsChangesWorker = new FileChangesWorker(this);

            // Each tick pumps pending events on both projects and then parses dirty documents.
            // Only after that does it send diagnostics, in batches of DiagnosticsBatchSize, for
            // the root project and then each external project. The whole tick is skipped once
            // cancellation is requested or the request reader is disposed.
            _periodicWorker = new PeriodicWorker(this, System.TimeSpan.FromSeconds(1.0), () =>
            {
                if (!CancellationToken.IsCancellationRequested && !RequestReader.IsDisposed)
                {
                    _project.DoEvents();
                    _includePathProject?.DoEvents();

                    _dirtyDocuments.TryParseLazily();

                    SendErrors(_project, _options.DiagnosticsBatchSize, _project.IsLoadPending);

                    foreach (var external_project in _external_projects)
                    {
                        SendErrors(external_project.Value, _options.DiagnosticsBatchSize, external_project.Value.IsLoadPending);
                    }
                }
            });
        }

        protected override void RegisterMethods()
        {
            // PHP-specific method registration runs before the base class registers its own
            // methods.
            RegisterPhpLanguageServerMethods();
            base.RegisterMethods();
        }

        #endregion

        #region IServiceProvider

        bool IWorkspaceHost.TryGetCodeSummary(string fqn, string member, out string summary)
        {
            summary = default;

            return (!string.IsNullOrEmpty(summary));
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            // The server resolves its own services first and passes any other type to the parent
            // provider from the constructor.
            if (serviceType == typeof(IWorkspaceHost) || serviceType == typeof(ILanguageServer)) return this;
            if (serviceType == typeof(SymbolSearchService)) return _searchService;
            if (serviceType == typeof(BladeFeature)) return _blade;
            if (serviceType == typeof(ICallHierarchyProvider)) return _callHierarchyProvider;
            return _parentServices.GetService(serviceType);
        }

        #endregion

        #region ITextDocumentFactory

        TextDocument ITextDocumentFactory.Create(TextDocumentItem item)
        {
            // The document's project is picked from its URI, while the root project always guesses
            // the language features from the text. The version stamp pairs the current UTC time
            // with the client's version number.
            return new PhpTextDocument(
                EnsureProject(item.Uri),
                item.Uri, item.Text,
                _project.GuessLanguageFeatures(item.Text),
                new VersionStamp(DateTime.UtcNow, item.Version));
        }

        #endregion

        #region IWorkspaceHost

        WorkspaceProject IWorkspaceHost.RootProject => _project;
        ServerOptions IWorkspaceHost.Options => _options;
        FeatureUsageFlags IWorkspaceHost.FeatureUsage => _featureUsage;
        IReadOnlyExcludeCollection IWorkspaceHost.SearchExclude => _searchExclude;
        IPHPDocSetting IWorkspaceHost.PHPDocSetting => this;
        PhpEnvironment IWorkspaceHost.Environment => _phpEnv;
        IServiceProvider IWorkspaceHost.Services => this;

        WorkspaceProject IWorkspaceHost.ResolveProjectContainer(ClientUri uri) => EnsureProject(uri);

        #endregion

        #region IPhpFeatureHost

        TextDocumentCollection IWorkspaceHost.OpenedDocuments => _documents;

        private WorkspaceProject EnsureProject(TextDocumentIdentifier doc) => EnsureProject(doc.Uri);

        /// <summary>
        /// Returns null when the document is not opened; otherwise it parses as needed to meet the
        /// requested AST contract, which is LatestValid by default.
        /// </summary>
        private IFileInfo GetNode(TextDocumentIdentifier doc, AstVersionContract contract = AstVersionContract.LatestValid, string msg = "unknown") => GetOpenedDocument(doc)?.GetOrParse(contract, msg);

        private PhpTextDocument GetOpenedDocument(TextDocumentIdentifier document)
        {
            // Yields null when the URI has no opened PhpTextDocument.
            return NodeUtils.TryGetOpenedDocument(this, document.Uri, out var tdoc) ? tdoc : default;
        }

        private bool IsSearchExclude(string uri)
        {
            // Only documents inside one of the root project's folders can be excluded, and the
            // exclude patterns are matched against the folder-relative path; a null URI is never
            // excluded.
            return uri != null && _project.HasFolderForDocument(uri, out _, out var rel_path) && _searchExclude.IsExcluded(rel_path);
        }

        /// <summary>
        /// For example, "phpmanual:..." goes to TempProject, and "untitled-workspace-1:..." goes to
        /// an external project keyed by that scheme. A file under an include path but outside every
        /// workspace folder goes to the include-path project. An empty URI and anything else go to
        /// the root project.
        /// </summary>
        private WorkspaceProject EnsureProject(ClientUri uri)
        {
            if (uri.IsEmpty)
            {
                return _project;
            }

            if (PathUtils2.TryGetSchema(uri.Uri, out var schema))
            {
                if (schema.EqualsOrdinalIgnoreCase("phpmanual"))
                {
                    return TempProject;
                }
                else if (schema.StartsWith("untitled-workspace-", StringComparison.OrdinalIgnoreCase))
                {
                    return GetExternalProject(schema, _create_external_project_func);
                }
            }

            if (PathUtils2.IsMetadataUri(uri.Uri) || PathUtils2.IsSpecialUri(uri.Uri))
            {
                return TempProject;
            }

            // A folder that belongs to both projects resolves to the root project, because the
            // workspace check wins.
            if (_includePathProject != null && _includePathProject.HasFolderForDocument(uri, out _) && !_project.HasFolderForDocument(uri, out _))
            {
                return _includePathProject;
            }

            return _project;
        }

        /// <summary>
        /// It has no referenced projects, analyses only opened files and, unlike the external
        /// projects, enables Composer nodes.
        /// </summary>
        private WorkspaceProject IncludePathProject => _includePathProject ??= new("include_path", this, null, CancellationToken)
        {
            ProblemsAnalysisScope = WorkspaceProject.AnalysisScope.Opened,
            EnableComposerNodesValue = true,
            Environment = _phpEnv,
        };

        #endregion

        /// <summary>
        /// Handler called when the project's environment changes.
        /// </summary>
        private void Project_EnvironmentChanged(object sender, EnvironmentChangedEventArgs e)
        {
            // re-analyze docs
            _documents.ForEachDocument(document => ProcessDocument(document));
        }

        /// <summary>
        /// For example, {"*.inc": "php", "*.tpl": "html"} adds only "*.inc" as a PHP file filter.
        /// Filters are only added here, never removed.
        /// </summary>
        private void ProcessFilesAssociationOption(JsonElement assoc)
        {
            // This Options maps the file extension to a specific language associated.
            // The workspace might contain different files with the same extensions associated to another language.

            switch (assoc.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var obj in assoc.EnumerateObject())
                    {
                        if (obj.Value.GetString() == "php")
                        {
                            _project.AddFileFilter(obj.Name);
                        }
                    }
                    break;
                case JsonValueKind.Undefined:
                case JsonValueKind.Null:
                    break;
                default:
                    _project.Logger.Log(true, $"The setting 'files.associations' has an unexpected type '{assoc.ValueKind.ToString().ToLowerInvariant()}'. Expecting JSON object.");
                    break;
            }
        }

        /// <summary>
        /// The "files.exclude" setting: patterns whose value is true are hidden from the workspace
        /// (a non-object setting excludes nothing); the project reloads its file list.
        /// </summary>
        private Task ProcessFilesExcludeOption(JsonElement excludes)
        {
            return _project.SetExclude(excludes.ValueKind == JsonValueKind.Object
                ? excludes.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.True).Select(p => p.Name).ToArray()
                : Array.Empty<string>());
        }

        /// <summary>
        /// Removes one pair of enclosing quotes (<c>"</c> or <c>'</c>); other text is returned as it is.
        /// </summary>
        static string StripQuotes(string value)
        {
            // For example, "'abc'" becomes abc and "\"x\"" becomes x. "\"abc'" stays as it is
            // because the quotes differ, and a lone quote stays because it is shorter than two
            // characters.
            if (value != null && value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
            {
                return value.Substring(1, value.Length - 2);
            }

            return value;
        }

        private void ProcessSearchExcludeOption(JsonElement excludes)
        {
            // Clearing first makes each new setting replace the previous patterns instead of
            // adding to them.
            _searchExclude.Clear();

            _searchExclude.AddExcludes(excludes.ValueKind == JsonValueKind.Object
                ? excludes.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.True).Select(p => p.Name)
                : Enumerable.Empty<string>());

            // update CodeLens so it re-counts references
            this.SendCodeLensRefresh();
        }

        private void ProcessProblemsExcludeOption(JsonElement excludes)
        {
            // A JSON null removes all selectors; any other value first clears the selectors with
            // false and then installs one selector per property.
            var clearSelectors = excludes.ValueKind == JsonValueKind.Null;

            _project.WorkspaceConventions.ClearProblemsSelector(clearSelectors);

            if (clearSelectors)
            {
                return;
            }

            excludes.EnumerateObject().Foreach(p =>
            {
                HashSet<string> conventions = null;

                if (p.Value.ValueKind == JsonValueKind.True)
                {
                    // A true value installs a selector with a null predicate for that path, with
                    // no convention set.
                    _project.WorkspaceConventions.SetProblemsSelector(p.Name, null);
                }
                else if (p.Value.ValueKind == JsonValueKind.Array)
                {
                    // Strings lose one pair of quotes, and numbers are turned into convention
                    // names by ConventionName. Any other element becomes an empty string, which is
                    // dropped below.
                    conventions = new HashSet<string>(p.Value.EnumerateArray().Select(t => t.ValueKind switch {
                        JsonValueKind.String => StripQuotes(t.GetString()),
                        JsonValueKind.Number => Renvilia.PHP.ControlFlow.ConventionUtils.ConventionName(t.GetInt32()),
                        _ => string.Empty,
                    }));
                }
                else if (p.Value.ValueKind == JsonValueKind.String)
                {
                    // For example, "a,'b'" gives {a, b}. No whitespace is trimmed, so in "a, 'b'"
                    // the second item keeps its leading space and its quotes.
                    conventions = new HashSet<string>(p.Value.GetString().Split(',').Select(c => StripQuotes(c)));
                }

                if (conventions != null)
                {
                    // If only empty entries remain, no selector is installed for that path.
                    conventions.Remove(string.Empty);
                    if (conventions.Count != 0)
                    {
                        // Each predicate captures its own set, so a convention matches only the
                        // selector of the path whose set contains it.
                        _project.WorkspaceConventions.SetProblemsSelector(p.Name, delegate (string convention)
                        {
                            return conventions.Contains(convention);
                        });
                    }
                }
            });
        }

        private void ProcessLanguageOption(string language)
        {
            _options.SetLanguageId(language);
        }

        /// <summary>
        /// Matching ignores case, so "Body" gives InsertFunctionBodySnippet. A null, empty or
        /// unknown value gives CompletionFlags.Default.
        /// </summary>
        private CompletionFlags ProcessCompletionParentheses(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                if (value.Equals("parentheses", StringComparison.OrdinalIgnoreCase))
                {
                    return CompletionFlags.InsertParentheses;
                }
                if (value.Equals("parameters", StringComparison.OrdinalIgnoreCase))
                {
                    return CompletionFlags.InsertParametersSnippet;
                }
                if (value.Equals("body", StringComparison.OrdinalIgnoreCase))
                {
                    return CompletionFlags.InsertFunctionBodySnippet;
                }
                if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    return CompletionFlags.None;
                }
            }
            return CompletionFlags.Default;
        }

        /// <summary>
        /// Use specific source for auto imports.
        /// </summary>
        private void ProcessAutoImport(string autoimport)
        {
            _options.AutoImport = ServerOptions.ResolveAutoImport(autoimport);
        }

        /// <summary>
        /// Use specific source for auto imports in docblock.
        /// </summary>
        private void ProcessAutoImportDocBlock(string autoimport)
        {
            _options.AutoImportDocBlock = ServerOptions.ResolveAutoImport(autoimport);
        }

        private void ProcessStubs(System.Text.Json.JsonElement stubsArray)
        {
            // The case-insensitive set merges duplicates such as "Redis" and "redis".
            var stubs = new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);

            // always include default stubs
            stubs.Add("default");

            if (stubsArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in stubsArray.EnumerateArray())
                {
                    // A non-string array element contributes its raw JSON text.
                    var stub = item.ToString() ?? string.Empty;

                    // An empty string, "*" or "." adds all standard books, plus pcntl except on
                    // Windows. For example, ["*", "redis"] yields default, the standard books,
                    // pcntl on non-Windows and redis.
                    if (stub == "" || stub == "*" || stub == ".")
                    {
                        // all standard
                        stubs.UnionWith(ManualNodes.StandardBookNames);
                        if (System.Environment.OSVersion.Platform != PlatformID.Win32NT)
                        {
                            // pcntl is not available on windows
                            stubs.Add("pcntl");
                        }
                    }
                    else if (stub == "all")
                    {
                        // all
                        stubs.UnionWith(LibraryNodesProvider.Instance.AllReferencedExtensionsNames);
                    }
                    else
                    {
                        stubs.Add(stub.ToLowerInvariant());
                    }
                }
            }
            else
            {
                // standard by default
                stubs.UnionWith(ManualNodes.StandardBookNames);
            }

            // set the stubs
            PhpManualCollection.Instance.SetStubs(stubs);
        }

        /// <summary>
        /// "8.3.0-dev" is cut at index 5 to "8.3.0". Only an index above zero cuts, so "-8.3" is
        /// kept whole and then fails to parse.
        /// </summary>
        private void ProcessPhpVersion(string phpversion)
        {
            // trim prerelease information if any
            var prereleaseInfoIndex = phpversion?.IndexOf('-') ?? -1;
            if (prereleaseInfoIndex > 0)
            {
                phpversion = phpversion.Remove(prereleaseInfoIndex);
            }

            Version v;
            // Null, empty or whitespace-only input uses the default version without logging; text
            // that cannot be parsed logs an error and also falls back to the default.
            if (string.IsNullOrWhiteSpace(phpversion))
            {
                v = WorkspaceProject.DefaultPhpVersion;
            }
            else if (!Version.TryParse(phpversion.Trim(), out v))
            {
                ProjectExtension.LogError(_project, $"Version string '{phpversion}' cannot be parsed. Fallbacks to {WorkspaceProject.DefaultPhpVersion}.");
                v = WorkspaceProject.DefaultPhpVersion;
            }

            // The environment is rebuilt with the new version rather than changed in place.
            UpdatePhpEnvironment(_phpEnv.WithPhpVersion(v));
        }

        private void ProcessProblemsScope(string problems_scope)
        {
            // Only "none" and "opened" are recognised, ignoring case; null and any other text
            // select AnalysisScope.All.
            _project.ProblemsAnalysisScope =
                string.Equals(problems_scope, "none", StringComparison.OrdinalIgnoreCase) ? WorkspaceProject.AnalysisScope.None :
                string.Equals(problems_scope, "opened", StringComparison.OrdinalIgnoreCase) ? WorkspaceProject.AnalysisScope.Opened :
                WorkspaceProject.AnalysisScope.All;
        }

        private void ProcessCodeLensEnable(bool codeLensEnable)
        {
            // The provider is swapped as a whole; when disabled, an empty provider takes its
            // place.
            _codeLensProvider = codeLensEnable
                ? new CodeLensProvider()
                : new EmptyCodeLensProvider<CodeLens>();

            // refresh codelens if initilized
            if (IsInitialized)
            {
                // The refresh is sent only after initialization, so a setting applied during
                // startup sends nothing.
                this.SendCodeLensRefresh();
            }
        }

        #region IPHPDocSetting

        /// <summary>
        /// Package's value is kept in _phpDocPackage.
        /// </summary>
        PHPDocSnippetSetting IPHPDocSetting.Package { get => _phpDocPackage; set => _phpDocPackage = value; }
        /// <summary>
        /// Each snippet setting except Package is a plain auto-property with no backing field of
        /// its own.
        /// </summary>
        PHPDocSnippetSetting IPHPDocSetting.Class { get; set; }
        PHPDocSnippetSetting IPHPDocSetting.Property { get; set; }
        PHPDocSnippetSetting IPHPDocSetting.Function { get; set; }
        PHPDocSnippetSetting IPHPDocSetting.Variable { get; set; }
        PHPDocSnippetSetting IPHPDocSetting.GetterSetter { get; set; }

        #endregion

        private void ProcessEditorConfigEnable(JsonElement value)
        {
            // Strings are matched in lower case, so "ON+IntelliJ" gives On_IntelliJ. Any unknown
            // string, and any value kind other than a boolean or string, falls back to Force.
            _options.EditorConfigMode = value.ValueKind switch
            {
                JsonValueKind.True => EditorConfigMode.On,
                JsonValueKind.False => EditorConfigMode.Off,
                JsonValueKind.String => value.GetString().ToLowerInvariant() switch
                {
                    "on" => EditorConfigMode.On,
                    "on+intellij" => EditorConfigMode.On_IntelliJ,
                    "off" => EditorConfigMode.Off,
                    "force" => EditorConfigMode.Force,
                    "force+intellij" => EditorConfigMode.Force_Intellij,
                    _ => EditorConfigMode.Force,
                },
                _ => EditorConfigMode.Force,
            };
        }

    #region IWorker (internal for JobWorker)

        async ValueTask<bool> IWorker.NextAsync(CancellationToken cancel)
        {
            // Returning false ends the worker once cancellation is requested, the reader is
            // disposed or the client process is reported as not running.
            if (CancellationToken.IsCancellationRequested || RequestReader.IsDisposed == true || ClientProcessIsRunning == false)
            {
                return false;
            }

            try
            {
                await this.PollAsync();
            }
            catch (Exception ex)
            {
                // A polling exception is sent to telemetry tagged "crash" and then rethrown to the
                // worker.
                MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex, "crash"));
                throw;
            }

            return true;
        }

        async ValueTask<bool> IWorker.WaitForWorkAsync()
        {
            // Only cancellation stops waiting; a disposed reader or stopped client is caught by
            // NextAsync.
            if (CancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // wait up to 2000 ms for request
            await RequestReader.WaitForRequestAsync(2000);

            // True is returned whether or not a request arrived within the two seconds, so
            // NextAsync still runs and polls after a timeout.
            return true;
        }

        #endregion

    }
}
