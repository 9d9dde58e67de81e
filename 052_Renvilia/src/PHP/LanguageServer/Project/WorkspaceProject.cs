/*
 * Keeps the workspace-wide PHP project. It tracks the registered workspace folders and walks them
 * through the injected file system to find PHP and phar files, skipping ignored names. Found files
 * pass through three queues in order: a read-file queue, a parse queue and an analysis queue.
 * Parser and analysis diagnostics are collected in an error bucket. Load-status reports and the
 * UpdateCompleted notification are both delayed by stored UTC deadlines, which are checked each
 * time DoEvents is polled. Code conventions come from editor settings merged with EditorConfig
 * data for the folder that contains the file.
 */
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Formatter;
using Renvilia.PHP.LanguageServer.CodeActions;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Project.EditorConfig;
using Renvilia.PHP.LanguageServer.Project.Errors;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LSP.FileSystem;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.LSP.Workers;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.Utils.EditorConfig;
using Renvilia.Utils.EditorConfig.FileSystem;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Composer;
using PHP.VisualStudio.Language.Nodes.Composer.References;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Containers;
using PHP.VisualStudio.Language.Nodes.Validation;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Represent solution - file database
    /// </summary>
    internal class WorkspaceProject : ProjectContainer, IProjectLogger, IProjectMultipleFolders, IProjectFolderContentService, IDisposable
    {
        /// <summary>
        /// Returns true when a path should not be loaded. There are two tests: the configured
        /// exclude patterns, matched against the path relative to its folder, and a quick shape
        /// check for uncompiled Laravel view files.
        /// </summary>
        internal bool IsIgnoredFileName(string path)
        {
            // Only paths inside a registered folder are tested against the exclude patterns. A
            // path outside every folder skips straight to the view-file check.
            if (HasFolderForDocument(path.AsSpan(), out var _, out var relPath))
            {
                if (_filesExclude.IsExcluded(relPath))
                {
                    // ignore files that match the configured ignore patterns:
                    return true;
                }
            }

            // fast path: ignoring "/storage/framework/views/{hash}.php" Laravel views that were not yet compiled.
            // these get created once a *.blade.php is first managed
            var filename = PathUtils.GetFileName(path.AsSpan());
            // The length 36 matches a 32-character name plus ".php". Only the first 32 characters
            // are inspected. The directory test is ordinal and uses forward slashes, so a path
            // written with backslashes never takes this branch.
            if (filename.Length == 36 && path.IndexOf("/storage/framework/views/", StringComparison.Ordinal) >= 0)
            {
                bool all_lowercasehex(ReadOnlySpan<char> sequence)
                {
                    for (var i = 0; i < 32; i++)
                    {
                        var ch = sequence[i];
                        // Because "and" binds tighter than "or", this rejects a character below
                        // '0', a character between '9' and 'a', or a character above 'z'. Only
                        // digits and the lowercase letters 'a' to 'z' pass.
                        if (ch is < '0' or > '9' and < 'a' or > 'z')
                        {
                            return false;
                        }
                    }

                    return true;
                }

                if (all_lowercasehex(filename))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null path is never PHP. The extension "php" is accepted without looking at the
        /// registered list. The extensions js, css, json and png are rejected before the list is
        /// consulted. Anything else is accepted only if it matches an entry in _phpExtensions.
        /// </summary>
        private bool IsPhpFile(string path)
        {
            if (path == null)
            {
                return false;
            }

            var ext = PathUtils2.GetExtension(path.AsSpan());

            if (ext.Equals("php", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // HACK: Support for other file types
            if (ext.Equals("js", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals("css", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals("json", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals("png", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Linear, case-insensitive scan over the registered extensions. The list starts as php
            // and phtml, so "page.PHTML" is accepted.
            for (int i = 0; i < _phpExtensions.Count; ++i)
            {
                if (ext.Equals(_phpExtensions[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal bool IsPhpFileOrPharFile(ClientUri file) => IsPhpFileOrPharFile(file.Uri);

        /// <summary>
        /// A path counts if it is a PHP source by extension or if it is a phar archive.
        /// </summary>
        internal bool IsPhpFileOrPharFile(string path) => IsPhpFile(path) || path.IsPharFile();

        /// <summary>
        /// Only filters of the form "*.ext" are accepted. For example, "*.inc" appends "inc". Any
        /// other form, and null or empty input, is silently ignored. The same extension can be
        /// appended more than once.
        /// </summary>
        public void AddFileFilter(String filter)
        {
            if (!string.IsNullOrEmpty(filter) && filter.StartsWith("*."))
            {
                _phpExtensions.Add(filter.Substring(2));
            }
        }

        /// <summary>
        /// Replaces the exclude patterns and then brings the loaded files in line with them. Every
        /// local folder is walked again, newly visible files are queued for reading, and any loaded
        /// file that the walk did not see is removed.
        /// </summary>
        public async Task SetExclude(IEnumerable<string> globs)
        {
            // This yield makes the caller get control back before the exclude list is replaced.
            // The method then continues asynchronously.
            await Task.Yield();

            _filesExclude.Clear();
            _filesExclude.AddExcludes(globs);

            await Task.Yield();

            // list of visible files:
            var visible = new HashSet<string>(FilesCount, FilePathComparer);

            for (int i = 0; i < _folders.Count; i++)
            {
                // Ignored files are excluded from loading

                var projectDir = _folders[i].Uri;
                // Files under a skipped non-local folder never reach `visible`, so the removal
                // loop at the end drops them too.
                if (!projectDir.TryGetLocalPath(out var fullname))
                {
                    Trace.WriteLine("Remote paths not fully supported yet.");
                    continue; // cannot analyze currently
                }

                try
                {
                    // The callback only receives paths that already passed the PHP/phar test and
                    // the ignore test.
                    await EnumeratePhpFilesInFolder(fullname, fname =>
                    {
                        var uri = ClientUri.FromLocalPath(fname);

                        // new file found
                        // enqueue to the Parser queue
                        if (!Contains(uri.Uri))
                        {
                            // Files not yet loaded are only queued to be read from disk, with the
                            // loading-operation flag set. They are not parsed here.
                            UpdateFile(uri, true);
                        }

                        // Already-loaded files are recorded as well, so that the final pass keeps
                        // them.
                        visible.Add(uri.Uri);
                    });
                }
                catch (Exception ex)
                {
                    // An enumeration failure returns before the removal loop, so previously loaded
                    // files that are now excluded stay loaded.
                    Logger?.Log(true, ex.Message + " at SetExcludedFolders");
                    return;
                }

                await Task.Yield();
            }

            // Remove every loaded file, which was marked as excluded
            foreach (var file in Files)
            {
                if (!visible.Contains(file.FileName))
                {
                    // The stored file name is converted back to a ClientUri so that the overload
                    // which also rejects an empty URI is used.
                    RemoveNode((ClientUri)file.FileName);
                }
            }
        }

        /// <summary>
        /// Indicates that the load process is pending.
        /// This is true, when there's still some queued work for Parser/Analysis or initial project loading.
        /// Such situations should be understood as transient and should not indicate any persistent error/invalid behaviour. 
        /// </summary>
        public override bool IsLoadPending => PendingLoadCount > 0 || base.IsLoadPending;

        /// <summary>
        /// Work still in flight: items in the read-file queue, items in the parse queue, and the
        /// manual PendingLoad counter.
        /// </summary>
        private int PendingLoadCount => _ParseQueue.PendingLoad + _ReadFileQueue.PendingLoad + PendingLoad.Count;

        /// <summary>
        /// Other code increments and decrements this counter around loading work.
        /// IndexingCompletedTask waits for it to reach zero.
        /// </summary>
        internal AwaitableCounter PendingLoad { get; } = new AwaitableCounter();

        protected override bool IsOpenedInEditor(IFileInfo node) => node.GetTextDocument()?.IsInEditor == true;

        public event Action<LoadStatusParams> LoadStatusUpdate;

        /// <summary>
        /// The same instance is filled in and passed to every LoadStatusUpdate handler. A handler
        /// that keeps it will see the values change on the next report.
        /// </summary>
        readonly LoadStatusParams _loadStatus = new LoadStatusParams();

        /// <summary>
        /// How far UpdateLazy pushes the UpdateCompleted deadline forward on each call.
        /// </summary>
        static TimeSpan s_onUpdateNotifyDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// default(DateTime) means no report or notification is scheduled. Any other value is the
        /// UTC time after which DoEvents may fire it.
        /// </summary>
        DateTime _loadStatusAfter, _onUpdateNotifyAfter;

        /// <summary>
        /// The widest analysis scope requested since the last UpdateCompleted. Calls widen it
        /// through Math.Max, and the UpdateCompleted handler resets it to Opened.
        /// </summary>
        AnalysisScope _onUpdateAnalyseScope = AnalysisScope.All;

        AnalysisScope _analysisScope = AnalysisScope.Opened;

        /// <summary>
        /// The deadline is set only if none is pending. Calls made within the same second collapse
        /// into one report and do not push the deadline later.
        /// </summary>
        internal void ScheduleLoadStatusUpdate()
        {
            if (_loadStatusAfter == default)
            {
                _loadStatusAfter = DateTime.UtcNow.AddSeconds(1);
            }
        }

        /// <summary>
        /// TotalFiles adds loaded and pending files. For example, 100 loaded files and 20 in the
        /// queues give 120.
        /// </summary>
        void FireLoadStatusUpdate()
        {
            _loadStatus.IsLoadPending = IsLoadPending;
            _loadStatus.PendingAnalysis = _AnalysisQueue.Count;
            _loadStatus.PendingParse = PendingLoadCount;
            _loadStatus.TotalFiles = FilesCount + PendingLoadCount;
            LoadStatusUpdate?.Invoke(_loadStatus);
        }

        /// <summary>
        /// Setting the current value does nothing. Any other value sets it, clears analysis errors
        /// that the new scope hides (unless the scope is All), and then reanalyses everything.
        /// </summary>
        public AnalysisScope ProblemsAnalysisScope
        {
            get => _analysisScope;
            set
            {
                if (value != _analysisScope)
                {
                    _analysisScope = value;

                    if (value != AnalysisScope.All)
                    {
                        // clear errors
                        foreach (var fileInfo in Files)
                        {
                            // Files whose syntax tree does not belong to a PhpSourceUnit are left
                            // as they are.
                            if (fileInfo.Ast.ContainingSourceUnit is PhpSourceUnit unit && !ShowAnalysisErrors(value, unit))
                            {
                                Errors.UpdateAnalysisErrors(EmptyArray<CommonError>.Instance, unit);
                            }
                        }
                    }

                    // reanalyse all opened & indexed parsed files
                    Analysis.ReanalyseAll(true);
                }
            }
        }

        public ErrorBucket Errors { get; } = new ErrorBucket();

        int IProjectMultipleFolders.FoldersCount => _folders.Count;

        IProjectFolder IProjectMultipleFolders.GetFolder(int index) => _folders[index];

        /// <summary>
        /// Awaits the completion of parsing all indexed files and resolving their symbols, so that the state of <see cref="Analysis"/> is complete.
        /// </summary>
        internal async ValueTask IndexingCompletedTask(CancellationToken cancellation = default)
        {
            // ensure the references are resolved
            _ = References;

            // The three waits run twice. Files enqueued while composer nodes were being indexed in
            // the first pass are therefore awaited as well.
            for (int i = 0; i < 2; i++)
            {
                // wait for all indexed files to be processed
                await PendingLoad.AwaitZero(cancellation);

                // The read-file queue is awaited before the parse queue because each file read
                // feeds the parse queue.
                await _ReadFileQueue.Counter.AwaitZero(cancellation);
                await _ParseQueue.Counter.AwaitZero(cancellation);

                await ComposerNodesIndexingTask();
            }
        }

        /// <summary>
        /// Awaits completition of the analysis of complete workspace, so that all diagnostics are available.
        /// </summary>
        internal async ValueTask AnalysisCompletedTask(CancellationToken cancellation = default)
        {
            // The analysis queue is only filled after indexing has finished, so every file is
            // analysed against complete symbol data.
            await IndexingCompletedTask(cancellation);

            // analyze all indexed files:
            Analysis.EnqueueDirty();

            // wait all queued & running tasks to complete:
            await _AnalysisQueue.Counter.AwaitZero(cancellation);
        }

        /// <summary>
        /// With the lookup skipped, callers get the shared empty context. Otherwise the workspace
        /// conventions are resolved for the given path.
        /// </summary>
        private IConventionContext ConvensionsFromDocument(string fullpath, bool skipEditorConfigLookup)
        {
            return skipEditorConfigLookup
                ? EmptyConventionContext.Instance
                : WorkspaceConventions.GetContext(fullpath);
        }

        internal IConventionContext GetCodeConventions(SourceUnit unit, bool skipEditorConfigLookup = false)
            => GetCodeConventions((ClientUri)unit.FilePath, skipEditorConfigLookup);

        /// <summary>
        /// Builds the layered context only when the file lies in a registered folder, has a local
        /// path and that folder has an EditorConfig provider. In every other case the
        /// workspace-level context is returned on its own.
        /// </summary>
        internal IConventionContext GetCodeConventions(ClientUri file, bool skipEditorConfigLookup = false)
        {
            IConventionContext documentConventions = ConvensionsFromDocument(file.Uri, skipEditorConfigLookup);

            if (HasFolderForDocument(file, out var folder) &&
                file.TryGetLocalPath(out var fullname))
            {
                if (folder is Folder ff && ff.Conventions is IConventionProvider conventions)
                {
                    return new ResolvedConventionContext(fullname, documentConventions, conventions.GetContext(fullname));
                }
            }

            return documentConventions;
        }

        /// <summary>
        /// Checks and subtracts conventions resolved from the folder of the document and from the document itself.
        /// </summary>
        private sealed class ResolvedConventionContext : IConventionContext
        {
            /// <summary>
            /// The local path that the context was resolved for.
            /// </summary>
            readonly string _fullname;
            IConventionContext WorkspaceConventions { get; }
            IConventionContext FolderConventions { get; }

            /// <param name="fullpath">Full absolute path to the resources.</param>
            /// <param name="workspaceConventions">Contains conventions obtained from editor settings.</param>
            /// <param name="folderConventions">Contains conventions obtained from EditorConfig files within the workspace/folder.</param>
            public ResolvedConventionContext(string fullpath, IConventionContext workspaceConventions, IConventionContext folderConventions)
            {
                _fullname = fullpath;
                WorkspaceConventions = workspaceConventions;
                FolderConventions = folderConventions;
            }

            /// <summary>
            /// Empty only when both layers are empty. A missing folder layer counts as empty.
            /// </summary>
            public bool IsEmpty => WorkspaceConventions.IsEmpty && (FolderConventions == null || FolderConventions.IsEmpty);

            public string FullPath => _fullname;

            /// <summary>
            /// The folder (EditorConfig) layer wins over the workspace layer. For example,
            /// indent_size 2 in .editorconfig and 4 in editor settings resolves to 2.
            /// </summary>
            public bool TryGetConvention(string name, out string value)
            {
                if (FolderConventions != null && FolderConventions.TryGetConvention(name, out value))
                {
                    return true;
                }

                if (WorkspaceConventions.TryGetConvention(name, out value))
                {
                    return true;
                }

                // On a miss in both layers, the out value is reported as null.
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Unused `use` aliases are detected only for units open in the editor, so files read from
        /// disk never get these errors. Each unused alias span becomes one UnusedUse error.
        /// </summary>
        private static CommonError[] CheckUnusedUse(IFileInfo node)
        {
            if (node.TryGetSourceUnit(out var unit) && unit.IsInEditor)
            {
                var analysis = new UnusedAliasAnalysis();
                analysis.VisitGlobalCode(node.Ast);

                return analysis.GetUnusedAliases.SelectToArray(span => Err.UnusedUse.At(span));
            }

            return Array.Empty<CommonError>();
        }

        /// <summary>
        /// Reference sets, in order: PHP manual symbols, phar archives, framework-provided
        /// references, references passed to the constructor, and Composer references.
        /// </summary>
        protected override IEnumerable<IProjectReferences> ResolveReferences()
        {
            return new IProjectReferences[]
            {
                new PhpManualReferences(this),          // Reference to PHP Manual symbols
                new PharReferences(this),               // to phar files
                new ReferencesFromFrameworkProvider().GetReferences(this),
                OtherReferences,    // additional references
                ComposerReferencesProvider.GetReferences(this),
            };
        }

        internal PharProjectsCollection PharProjectsCollection { get; }

        /// <summary>
        /// The project's own phar collection is checked first. After that, the first non-null
        /// result from references that can supply phar files is used.
        /// </summary>
        public override IPharProject GetPharFile(string pharFilePath)
        {
            return PharProjectsCollection.TryGetPhar(pharFilePath) ?? References.OfType<IProjectWithPharFiles>().Select(p => p.GetPharFile(pharFilePath)).WhereNotNull().FirstOrDefault();
        }

        /// <summary>
        /// Starts from the project's language features. Short open tags are removed only when three
        /// things hold: the features include them, the workspace sets ShortOpenTags explicitly to
        /// False, and "&lt;?xml" appears in the first 64 characters of the code.
        /// </summary>
        internal Renvilia.PHP.Syntax.LanguageFeatures GuessLanguageFeatures(string code)
        {
            var flags = LanguageFeatures;
            if (flags.HasFlag(Renvilia.PHP.Syntax.LanguageFeatures.ShortOpenTags))
            {
                if (_workspace != null && _workspace.Environment.ShortOpenTags == ShortOpenTagEnum.False)
                {
                    // Math.Min keeps the search count within the string, so code shorter than 64
                    // characters does not throw.
                    if (code.IndexOf("<?xml", startIndex: 0, count: Math.Min(code.Length, 64), StringComparison.Ordinal) >= 0)
                    {
                        // disable short tags
                        flags &= ~Renvilia.PHP.Syntax.LanguageFeatures.ShortOpenTags;
                    }
                }
            }

            return flags;
        }

        /// <summary>
        /// Language features according to the PHP environment associated with this project.
        /// </summary>
        public override Renvilia.PHP.Syntax.LanguageFeatures LanguageFeatures => ResolveLanguageFeatures(Environment);

        /// <summary>
        /// The workspace short-tag setting becomes three states: true, false, or null when it is
        /// anything else or there is no workspace. With an environment, short tags are reported as
        /// allowed unless the setting is explicitly false. Without one, the full syntax flags are
        /// used, and the short-tag flag is cleared for false and set for true or null.
        /// </summary>
        Renvilia.PHP.Syntax.LanguageFeatures ResolveLanguageFeatures(IPhpEnvironment environment)
        {
            var flags = Renvilia.PHP.Syntax.LanguageFeatures.FullPHPSyntaxWithASP;

            bool? sot = _workspace?.Environment.ShortOpenTags switch
            {
                ShortOpenTagEnum.True => true,
                ShortOpenTagEnum.False => false,
                _ => null,
            };

            if (environment != null)
            {
                flags = environment.GetLanguageFeaturesForEnvironment(sot != false);
            }
            else
            {
                if (sot == false)
                {
                    flags &= ~Renvilia.PHP.Syntax.LanguageFeatures.ShortOpenTags;
                }
                else
                {
                    flags |= Renvilia.PHP.Syntax.LanguageFeatures.ShortOpenTags;
                }
            }

            return flags;
        }

        private ComposerReferencesProvider ComposerReferencesProvider { get; } = new ComposerReferencesProvider();

        /// <summary>
        /// A reference set that is replaced as a whole. Update swaps in the new list, using an
        /// empty array for null, and raises ReferencesChanged for the given project.
        /// </summary>
        sealed class AdditionalReferences : IProjectReferences
        {
            public IEnumerable<IReference> References { get; private set; }

            public event EventHandler<RefrencesChangedEventArgs> ReferencesChanged;

            public void Update(IProject project, IEnumerable<IReference> references)
            {
                References = references ?? Array.Empty<IReference>();
                ReferencesChanged?.Invoke(this, new RefrencesChangedEventArgs(project));
            }
        }

        /// <summary>
        /// Other references added via analysis context.
        /// </summary>
        AdditionalReferences OtherReferences { get; } = new AdditionalReferences();
        public bool EnableComposerNodesValue { get; set; } = true;
        /// <summary>
        /// Composer nodes are always off in the wasm server, whatever EnableComposerNodesValue
        /// says.
        /// </summary>
        protected override bool EnableComposerNodes => EnableComposerNodesValue && !IsWasm;

        /// <summary>
        /// Extensions that IsPhpFile accepts. AddFileFilter appends to this list.
        /// </summary>
        readonly List<string> _phpExtensions = new List<string> { "php", "phtml" };

        /// <summary>
        /// One registered workspace folder. For a local URI it builds an EditorConfig convention
        /// provider that reads files through the project file system. For remote URIs, or when
        /// construction throws, Conventions stays null.
        /// </summary>
        sealed class Folder : IProjectFolder, IDisposable
        {
            WorkspaceProject Project { get; }
            public ClientUri Uri { get; }
            public IConventionProvider Conventions { get; }

            public Folder(WorkspaceProject project, ClientUri uri, Renvilia.PHP.LSP.FileSystem.IFileSystem fs)
            {
                Project = project;
                Uri = uri;

                if (uri.TryGetLocalPath(out var fullpath))
                {
                    try
                    {
                        // File reader for the provider. It copies the whole file into memory and
                        // returns a UTF-8 reader that detects a byte-order mark. It returns null
                        // when there is no file system, no name, a zero-byte read, or an
                        // exception.
                        Conventions = new ConventionProviderFactory(null, (fullFileName) =>
                        {
                            if (fs != null && fullFileName != null)
                            {
                                try
                                {
                                    var ms = new MemoryStream();
                                    var bytesRead = fs.ReadFile(fullFileName, ms);
                                    if (bytesRead > 0)
                                    {
                                        // Rewinds the stream after ReadFile so that the reader
                                        // starts at the first byte.
                                        ms.Position = 0;
                                        // optimized TextReader for StreamReader:
                                        return new StreamReader(ms, Encoding.UTF8, true);
                                    }
                                }
                                catch
                                {
                                }
                            }

                            return null;
                        })
                                .CreateConventionProvider(fullpath);
                    }
                    catch
                    {
                        // Just ignore unhandled exceptions
                    }
                }
            }

            string IProjectFolder.ProjectName => Project.ProjectName;
            string IProjectFolder.ProjectDir => Uri.Uri;
            ObservableCollection<IPhpFramework> IProjectFolder.Frameworks => Project.Frameworks;
            IProjectSettingsStorage IProjectFolder.Settings => Project.Settings;

            /// <summary>
            /// Disposes the convention provider only when one was created.
            /// </summary>
            public void Dispose()
            {
                ((IDisposable)Conventions)?.Dispose();
            }
        }

        // container of project Folders
        readonly List<Folder> _folders = new List<Folder>();

        // internal queues:
        readonly ReadFileQueue _ReadFileQueue;
        /// <summary>
        /// The read-file queue is handed this parse queue, so reading a file leads to parsing it.
        /// </summary>
        readonly ParseQueue _ParseQueue;
        /// <summary>
        /// Built over Analysis. The project adds files to it according to ProblemsAnalysisScope.
        /// </summary>
        readonly AnalysisQueue _AnalysisQueue;

        readonly IWorkerFactory _workerFactory;
        readonly IWorkspaceHost _workspace;

        /// <summary>
        /// Set of ignored file name patterns.
        /// </summary>
        readonly ExcludeCollection _filesExclude = new ExcludeCollection(DefaultIgnoredFolders);
        /// <summary>
        /// All folder walks and EditorConfig reads go through this service.
        /// </summary>
        readonly Renvilia.PHP.LSP.FileSystem.IFileSystem _fs;

        /// <summary>
        /// A new array on each access. It seeds the exclude patterns used by IsIgnoredFileName.
        /// </summary>
        static string[] DefaultIgnoredFolders =>
            new string[]
            {
                // IDE specific folders:
                ".git",
                ".github",
                ".svn",
                ".hg",
                ".DS_Store",
                ".vs",
                ".vscode",
                ".vscode-server",
                ".history",
                ".idea",
                "node_modules",

                ".",
                "..",

                "$Recycle.Bin",
            };

        public static Version DefaultPhpVersion => new Version(8, 5, 0);

        /// <summary>
        /// The order matters here. The parse queue must exist before the read-file queue that
        /// forwards into it. Missing services throw through GetServiceOrThrow. Every queue shares
        /// the same cancellation token and parallelism limit.
        /// </summary>
        public WorkspaceProject(string name, IWorkspaceHost workspace, IEnumerable<IReference> references = null, CancellationToken token = default)
        {
            var _services = workspace.Services;
            ProjectName = name ?? "";

            WorkspaceConventions = new WorkspaceConventions(this);
            WorkspaceConventions.ClearProblemsSelector(true);

            _workerFactory = _services.GetServiceOrThrow<IWorkerFactory>();
            _fs = _services.GetServiceOrThrow<Renvilia.PHP.LSP.FileSystem.IFileSystem>();
            _workspace = workspace;
            _AnalysisQueue = new AnalysisQueue(_workerFactory, token, Analysis, workspace.Options.MaxDegreeOfParallelism);
            _ParseQueue = new ParseQueue(_workerFactory, token, this, workspace.Options.MaxDegreeOfParallelism);
            _ReadFileQueue = new ReadFileQueue(_workerFactory, _fs, token, _ParseQueue, this, workspace.Options.MaxDegreeOfParallelism);
            PharProjectsCollection = new PharProjectsCollection(this);

            // set project references
            OtherReferences.Update(this, references);

            // hook events:
            NodeUpdated += (node, path, flags) =>
            {
                // Only updates whose kind under UpdateMask is exactly Parsed request errored-file
                // reanalysis. Flag bits outside the mask are ignored.
                if ((flags & ContainerUpdateFlags.UpdateMask) == ContainerUpdateFlags.Parsed)
                {
                    // just parsed, we can show analysis errors:
                    UpdateLazy(AnalysisScope.Errored);
                }
            };
            // A removed file's diagnostics are dropped from the error bucket.
            NodeRemoved += (uri) =>
            {
                Errors.NodeRemoved(uri);
            };
            UpdateCompleted += (_, _) =>
            {
                // A pending All scope refreshes code lenses and inlay hints, drops back to Opened,
                // and then reanalyses everything.
                if (_onUpdateAnalyseScope == AnalysisScope.All)
                {
                    // request codelens refresh:
                    _workspace.RebuildCodeLens();

                    _workspace.SendInlayHintRefresh();

                    _onUpdateAnalyseScope = AnalysisScope.Opened;
                    Analysis.ReanalyseAll(false);
                }
                else if (_onUpdateAnalyseScope == AnalysisScope.Errored)
                {
                    _workspace.RebuildCodeLens();
                    _onUpdateAnalyseScope = AnalysisScope.Opened;

                    // enqueue files with errors to reanalyze which:
                    // - may stay false positive with no update recieved
                    // - may be rebinding because of new symbols injected from other files
                    if (!Errors.IsEmpty)
                    {
                        // Each error entry is mapped back to its file node. Entries whose node no
                        // longer exists are dropped.
                        EnqueueNodes(Errors.Errors.Select(l => NodeUtils.GetNode(this, l.Uri)).WhereNotNull(), false);
                    }
                }
                else
                {
                    // With no wider scope pending, only documents open in the editor are queued
                    // again.
                    EnqueueOpenedDocuments();
                }
            };

            EnvironmentChanged += Workspace_EnvironmentChanged;

            WorkspaceConventions.OnChange += Conventions_OnChange;
        }

        private void Workspace_EnvironmentChanged(object sender, EnvironmentChangedEventArgs e)
        {
            // reanalyze the project completely
            Analysis.ReanalyseAll(true);
        }

        /// <summary>
        /// Any convention change, from editor settings or from a folder's EditorConfig, marks every
        /// file's errors dirty.
        /// </summary>
        private void Conventions_OnChange(object sender, EventArgs e)
        {
            Errors.AllDirty();
        }

        /// <summary>
        /// The counter and the three queues are disposed before the base container. Afterwards the
        /// extra references are emptied, which raises ReferencesChanged one last time.
        /// </summary>
        public override void Dispose()
        {
            PendingLoad.Dispose();
            _ReadFileQueue.Dispose();
            _ParseQueue.Dispose();
            _AnalysisQueue.Dispose();

            base.Dispose();

            OtherReferences.Update(this, null);
        }

        public override string ProjectName { get; }
        public override string ProjectDir => string.Empty;
        public WorkspaceConventions WorkspaceConventions { get; }

        internal ServerOptions Options => _workspace.Options;

        protected override IConventionProvider ConventionProvider => WorkspaceConventions;

        protected override IProjectFolderContentService ContentService => this;

        public override IProjectLogger Logger => this;

        /// <summary>
        /// True as soon as any registered folder has a non-local URI.
        /// </summary>
        private bool HasRemoteFolder
        {
            get
            {
                for (int i = 0; i < _folders.Count; i++)
                {
                    if (!_folders[i].Uri.IsLocal)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// The MissingDependency warning is turned off whenever unresolved symbols could be caused
        /// by incomplete indexing rather than by the code. Units open in the editor are analysed
        /// with the Async flag.
        /// </summary>
        public override ErrorAnalysisSettings.Flags WarningFlags(SourceUnit unit)
        {
            var flags = base.WarningFlags(unit);

            if (IsLoadPending ||            // errors are not reliable if there's some unprocessed indexed file
                HasRemoteFolder ||          // remote analysis is not supported
                IsWasm ||                   // wasm server cannot reindex in realtime
                !HasFolders)                // no folders registered
            {
                flags &= ~ErrorAnalysisSettings.Flags.MissingDependency;
            }

            if (unit is PhpSourceUnit psource && psource.IsInEditor)
            {
                flags |= ErrorAnalysisSettings.Flags.Async;
            }

            return flags;
        }

        /// <summary>
        /// After the base handling, the node is either queued for analysis or has its analysis
        /// errors cleared. Clearing goes through UpdateAnalysisErrors, so an editor document still
        /// gets its unused-use check.
        /// </summary>
        public override void EnqueueNode(IFileInfo share)
        {
            base.EnqueueNode(share);

            // schedule further analysis:
            if (ShowAnalysisErrors(ProblemsAnalysisScope, share.GetSourceUnit()))
            {
                _AnalysisQueue.Enqueue(share);
            }
            else
            {
                // clear errors
                UpdateAnalysisErrors(share, Array.Empty<CommonError>());
            }
        }

        /// <summary>
        /// With scope None, nothing is queued. With deferred analysis, the scope filter is applied
        /// lazily when the queue enumerates the nodes. Otherwise every node is queued without
        /// filtering.
        /// </summary>
        public override void EnqueueNodes(IEnumerable<IFileInfo> nodes, bool defferedanalyse)
        {
            base.EnqueueNodes(nodes, defferedanalyse);

            if (ProblemsAnalysisScope == AnalysisScope.None)
            {
                return;
            }
            if (defferedanalyse)
            {
                nodes = nodes.Where(f => ShowAnalysisErrors(ProblemsAnalysisScope, f.GetSourceUnit()));
            }

            _AnalysisQueue.Enqueue(nodes);
        }

        /// <summary>
        /// A document with no node yields a null unit, which ShowAnalysisErrors rejects.
        /// </summary>
        public void EnqueueOpenedDocuments()
        {
            _workspace.OpenedDocuments.ForEachDocument(document =>
            {
                var fileInfo = NodeUtils.GetNode(this, document.Uri);
                if (ShowAnalysisErrors(ProblemsAnalysisScope, fileInfo?.GetSourceUnit()))
                {
                    _AnalysisQueue.Enqueue(fileInfo);
                }
            });
        }

        /// <summary>
        /// Returns true only for a unit that exists, is allowed by the scope (Opened requires it to
        /// be in the editor), is not a metadata URI, and is either in the editor or not a Composer
        /// vendor file. For example, with scope All a closed vendor file gives false.
        /// </summary>
        private bool ShowAnalysisErrors(AnalysisScope scope, PhpSourceUnit unit) => unit != null &&
            scope != AnalysisScope.None && (scope != AnalysisScope.Opened || unit.IsInEditor) &&       // if (the scope allows for diagnostics analysis)
            !unit.FilePath.IsMetadataUri() &&       // Do not analyze temporary files open in editor 
            (unit.IsInEditor || ComposerNodesCollection?.IsVendorFile(unit.FilePath, out _, out _) != true);  // do not analyze vendor file unless opened in editor

        public override bool IsUserIdle
        {
            get
            {
                // Idle also requires fewer than 8 queued analyses and no pending load.
                return base.IsUserIdle && _AnalysisQueue.Count < 8 && !IsLoadPending;
            }
        }

        /// <summary>
        /// While anything is still loading, the deadline keeps moving forward and the scope is
        /// widened to All. UpdateCompleted is raised only once the deadline passes with nothing
        /// pending, and the deadline is cleared before raising so it fires only once.
        /// </summary>
        protected override void CheckIfUpdateCompleted()
        {
            if ((PendingLoadCount + (IsLoadPending ? 1 : 0)) > 0)
            {
                // delay UpdateCompleted so the incoming operations are done first:
                UpdateLazy(AnalysisScope.All);
            }
            else
            {
                if (_onUpdateNotifyAfter != default && _onUpdateNotifyAfter < DateTime.UtcNow)
                {
                    _onUpdateNotifyAfter = default;
                    RaiseUpdateCompleted();
                }
            }
        }

        /// <summary>
        /// Scopes are compared as integers: None 0, Opened 1, Errored 2, All 3. A pending Errored
        /// stays Errored after UpdateLazy(Opened) and becomes All after UpdateLazy(All). Each call
        /// also moves the deadline to one second from now.
        /// </summary>
        private void UpdateLazy(AnalysisScope scope = AnalysisScope.None)
        {
            _onUpdateAnalyseScope = (AnalysisScope)Math.Max((int)_onUpdateAnalyseScope, (int)scope);
            _onUpdateNotifyAfter = DateTime.UtcNow.Add(s_onUpdateNotifyDelay);
        }

        /// <summary>
        /// Called repeatedly. A due load-status report is sent and its deadline cleared. While a
        /// report is pending and not yet due, the second check is skipped. Otherwise, a change in
        /// the pending flag since the last report, or more than 100 queued analyses, widens the
        /// scope to All and schedules a report.
        /// </summary>
        internal void DoEvents()
        {
            if (_loadStatusAfter != default)
            {
                if (DateTime.UtcNow > _loadStatusAfter)
                {
                    _loadStatusAfter = default;
                    FireLoadStatusUpdate();
                }
            }
            else if (IsLoadPending != _loadStatus.IsLoadPending || _loadStatus.PendingAnalysis > 100 || _AnalysisQueue.Count > 100)  // don't accumulate analysis queue-length when errors don't update the editor view often enough.
            {
                _onUpdateAnalyseScope = AnalysisScope.All;  // process additional files that might've been indexed in meanwhile
                ScheduleLoadStatusUpdate();
            }

            CheckIfUpdateCompleted();
        }

        public override void UpdateErrors(SourceUnit unit, CommonError[] errors)
        {
            // Parser errors are stored separately from analysis errors, so replacing one kind does
            // not clear the other.
            this.Errors.UpdateParserErrors(errors, unit);
        }

        public override void UpdateAnalysisErrors(IFileInfo node, CommonError[] errors)
        {
            // The unused-use results are appended to the incoming errors before they are stored.
            errors = errors.ConcatSafe(CheckUnusedUse(node)).ToArraySafe();

            var unit = node.Ast.ContainingSourceUnit;
            var document = node.GetTextDocument();

            this.Errors.UpdateAnalysisErrors(errors, unit);

            // For editor documents outside wasm, every call starts new background workers. Hint
            // resolving runs only when UnderlineHints is enabled, while the unused-function check
            // always runs.
            if (document?.IsInEditor == true)
            {
                if (!IsWasm)
                {
                    if (Options.UnderlineHints)
                    {
                        _workerFactory.StartBackgroundWorker(new HintsResolverTask(node, document.SourceSnapshot));
                    }

                    _workerFactory.StartBackgroundWorker(new UnusedFunctionsTask(_workerFactory, document, node));
                }
            }
        }

        public override T GetService<T>()
        {
            // Only an exact request for SourceUnitProvider gets the shared PHP provider. Every
            // other type is resolved by the base class.
            if (typeof(T) == typeof(SourceUnitProvider))
            {
                return (T)(object)PhpSourceUnitProvider.Shared;
            }

            return base.GetService<T>();
        }

        /// <summary>
        /// Runs synchronously and returns an already-completed task. The visited set comes from a
        /// pool and is always returned to it. The callback only sees PHP or phar paths that are not
        /// ignored.
        /// </summary>
        internal Task EnumeratePhpFilesInFolder(string dir, Action<string> callback, bool onlysubtree = false)
        {
            var visited = HashSetPool<string>.Shared.Allocate();
            try
            {
                EnumerateFilesInFolder(dir, fpath =>
                {
                    if (IsPhpFileOrPharFile(fpath) && IsIgnoredFileName(fpath) == false)
                    {
                        callback(fpath);
                    }
                }, onlysubtree, visited);
            }
            finally
            {
                HashSetPool<string>.Shared.Free(visited);
            }

            // Scheduled after every walk, so the file counts get reported within about a second.
            ScheduleLoadStatusUpdate();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Depth-first walk. It stops on dispose or cancellation, skips directories already
        /// visited, lets the Composer collection take a directory or file for itself, and skips
        /// hard-coded tool directories, ignored names and the Composer cache. Everything left is
        /// read and recursed into.
        /// </summary>
        private void EnumerateFilesInFolder(string dir, Action<string> callback, bool onlysubtree, HashSet<string> visited, CancellationToken cancellation = default)
        {
            if (IsDisposed || cancellation.IsCancellationRequested)
            {
                return;
            }

            // The visited set is shared by the caller across all roots, so overlapping folders are
            // walked only once.
            if (visited != null && !visited.Add(dir))
            {
                return; // visited
            }

            // When the Composer collection handles the directory, the walk does not go into it.
            if (ComposerNodesCollection?.TryHandle(dir, onlysubtree) == true)
            {
                return;
            }

            // name of the directory:
            var dir_name = Path.GetFileName(dir);
            if (dir_name == ".git" || dir_name == ".idea" || dir_name == ".vscode" || dir_name == ".vs" || dir_name == ".history")
            {
                return;
            }

            if (IsIgnoredFileName(dir))
            {
                return;
            }

            if (ComposerNodesCollection.IsComposerCachePath(dir))
            {
                // vendor/composer/cache is skipped entirely by CLI:
                return;
            }

            // Get all files / folders in cwd:
            var entries = ListPool<Renvilia.PHP.LSP.FileSystem.FileSystemEntry>.Shared.Allocate();
            try
            {
                _fs.ReadDirectory(entries, dir);

                // Cancellation is also checked between entries, so a long directory stops
                // part-way.
                for (int i = 0; i < entries.Count && !cancellation.IsCancellationRequested; i++)
                {
                    var entry = entries[i];

                    if (entry.IsFile)
                    {
                        if (ComposerNodesCollection == null || !ComposerNodesCollection.TryHandle(entry.FullPath, onlysubtree))
                        {
                            callback(entry.FullPath);
                        }
                    }
                    else
                    {
                        // entry is a directory

                        // Recursively look at all files uner sub directory
                        EnumerateFilesInFolder(entry.FullPath, callback, onlysubtree, visited, cancellation);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger?.Log(true, ex.Message + " at EnumerateFilesInFolder");
            }
            finally
            {
                ListPool<Renvilia.PHP.LSP.FileSystem.FileSystemEntry>.Shared.Free(entries);
            }
        }

        /// <summary>
        /// Do not parse now, put into queue. 
        /// </summary>
        /// <param name="uri">File path to be updated.</param>
        /// <param name="workspaceNotification">If <c>true</c>, marks operation as part of loading project.</param>
        public void UpdateFile(ClientUri uri, bool workspaceNotification = false)
        {
            if (IsDisposed)
            {
                return;
            }

            _ReadFileQueue.Enqueue(new ReadFileQueue.Data { Uri = uri, IsLoadingOperation = workspaceNotification });
        }

        /// <summary>
        /// Skips the disk read: the given text and version go straight to the parse queue, always
        /// marked as a loading operation.
        /// </summary>
        public void EnqueueUpdateFile(ClientUri uri, string contents, ContainerUpdateFlags flags, VersionStamp version)
        {
            _ParseQueue.Enqueue(new ParseQueue.Data { Code = contents, IsLoadingOperation = true, Uri = uri, Version = version });
        }

        /// <summary>
        /// Updates or parses source file and injects it into the project.
        /// </summary>
        /// <returns>The parsed file, or <c>null</c> if it was not processed.</returns>
        public IFileInfo UpdateNode(PhpTextDocument document, string contents)
        {
            if (!document.IsInEditor)
            {
                // check if this document is already in memory and is opened in editor (not only is in the editor cache)
                // if so don't  work with file from disk
                if (NodeUtils.GetNode(this, document.Uri) is { } existingNode &&
                    existingNode.GetTextDocument()?.IsInEditor == true)
                {
                    return null;
                }

                // the document is opened in editor
                if (_workspace.OpenedDocuments.TryGetDocument(document.Uri, out _))
                {
                    return null;
                }
            }

            if (document.Uri.Uri.IsPharFile())
            {
                return null;
            }

            // parse the source file:
            var unit = document.GetOrParse(AstVersionContract.LatestValid, contents);
            if (unit != null)
            {
                // empty version and loading flags
                UpdateNode(unit, document.CurrentSnapshot.GetText(), ContainerUpdateFlags.Parsing);
            }

            return unit;
        }

        public bool RemoveFile(ClientUri uri)
        {
            // Node removal is tried first. Only when no node was removed is the local path, with
            // backslashes turned into forward slashes, removed from the phar collection.
            return RemoveNode(uri) || (uri.TryGetLocalPath(out var fpath) && PharProjectsCollection.Remove(fpath.Replace('\\', '/')));    // replace backslashes if any
        }

        public override bool RemoveNode(string path) => base.RemoveNode(path);

        public bool RemoveNode(ClientUri uri)
        {
            // An empty URI is rejected without calling the base removal.
            return !uri.IsEmpty && RemoveNode(uri.Uri);
        }

        public override void RemoveNodesWithinDirectory(ReadOnlySpan<char> path)
        {
            // Phar projects under the directory are removed before the file nodes.
            PharProjectsCollection.RemoveDirectory(new ClientUri(path.ToString()));
            base.RemoveNodesWithinDirectory(path);
        }

        /// <summary>
        /// Calls the base version directly, so phar projects under the folder stay in
        /// PharProjectsCollection.
        /// </summary>
        internal void ExcludeFolder(ClientUri folder)
        {
            base.RemoveNodesWithinDirectory(folder.Uri);
        }

        public void AddFolder(WorkspaceFolder folder)
        {
            if (folder != null)
            {
                AddFolder(folder.uri);
            }
        }

        /// <summary>
        /// A URI that is already registered returns false and changes nothing. Otherwise the folder
        /// subscribes to its EditorConfig changes, is added to the list, and is walked by a
        /// background worker.
        /// </summary>
        private bool AddFolder(ClientUri uri)
        {
            for (int i = 0; i < _folders.Count; i++)
            {
                if (_folders[i].Uri.Equals(uri))
                {
                    return false;
                }
            }

            var folder = new Folder(this, uri, _fs);
            if (folder.Conventions != null)
            {
                folder.Conventions.OnChange += Conventions_OnChange;
            }

            _folders.Add(folder);

            IncludeFolder(uri, false);

            return true;
        }

        /// <summary>
        /// The worker is given onlySubtree and its negation. The scope is widened to All so that
        /// the next UpdateCompleted reanalyses everything.
        /// </summary>
        internal void IncludeFolder(ClientUri uri, bool onlySubtree)
        {
            _workerFactory.StartBackgroundWorker(new ProcessFolderWorker(this, uri, onlySubtree, !onlySubtree));
            _onUpdateAnalyseScope = AnalysisScope.All;
        }

        public void RemoveFolder(WorkspaceFolder folder)
        {
            if (folder != null)
            {
                RemoveFolder(folder.uri);
            }
        }

        void RemoveFolder(ClientUri uri)
        {
            for (int i = 0; i < _folders.Count; i++)
            {
                if (_folders[i].Uri.Equals(uri))
                {
                    RemoveFolder(i);
                }
            }
        }

        /// <summary>
        /// An index out of range is ignored. The folder's conventions are disposed before it leaves
        /// the list, and its files are then dropped.
        /// </summary>
        void RemoveFolder(int index)
        {
            if (index >= 0 && index < _folders.Count)
            {
                var uri = _folders[index].Uri;

                _folders[index].Dispose();
                _folders.RemoveAt(index);

                ExcludeFolder(uri);
            }
        }

        /// <summary>
        /// Update project folders.
        /// </summary>
        internal void UpdateFolders(ClientUri[] uris)
        {
            // A null or empty list removes every folder and clears the project's files.
            if (uris == null || uris.Length == 0)
            {
                Clear();
                return;
            }

            // Add new folders
            foreach (var uri in uris)
            {
                AddFolder(uri);
            }

            // Remove existing folders that are not in the updated folders
            for (int i = _folders.Count - 1; i >= 0; --i)
            {
                var existing = _folders[i];
                if (!uris.Any(f => f.Equals(existing.Uri)))
                {
                    RemoveFolder(i);
                }
            }
        }

        internal bool HasFolderForDocument(ClientUri uri, out IProjectFolder folder)
        {
            return HasFolderForDocument(uri.Uri.AsSpan(), out folder, out _);
        }

        /// <summary>
        /// Searches from the last registered folder to the first, so a folder added later wins when
        /// folders are nested. The prefix match ignores case. On a miss, both out values are
        /// defaulted.
        /// </summary>
        internal bool HasFolderForDocument(ReadOnlySpan<char> fullpath, out IProjectFolder folder, out ReadOnlySpan<char> relPath)
        {
            var folders = _folders;

            for (int i = folders.Count - 1; i >= 0; i--)
            {
                folder = folders[i];
                if (PathUtils.IsSubPath(folder.ProjectDir.AsSpan(), fullpath, out relPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            folder = null;
            relPath = default;
            return false;
        }

        /// <summary>
        /// Each folder's conventions are disposed before the list and the base container are
        /// cleared.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _folders.Count; i++)
            {
                _folders[i].Dispose();
            }

            _folders.Clear();

            base.Clear();
        }

        public void InvalidateEditorConfigFile(ClientUri uri, bool deleted)
        {
            // Non-local URIs are ignored. Every folder's provider is told twice: once with the
            // path as given and once with alternate separators turned into the platform separator,
            // so "a/b" becomes "a\b" on Windows.
            if (uri.TryGetLocalPath(out var fullpath))
            {
                for (int i = 0; i < _folders.Count; i++)
                {
                    var conventions = _folders[i].Conventions;
                    if (conventions != null)
                    {
                        conventions.InvalidateEditorConfigFile(fullpath, deleted);
                        conventions.InvalidateEditorConfigFile(fullpath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar), deleted);
                    }
                }
            }
        }

        /// <summary>
        /// High-priority messages are written as errors, and all others as info. Without a
        /// workspace the message is dropped.
        /// </summary>
        void IProjectLogger.Log(bool isHigh, string message)
        {
            _workspace?.MessageWriter.WriteMessage(message, isHigh ? MessageType.Error : MessageType.Info);
        }

        /// <summary>
        /// The filter can take three forms: ".ext" matches a suffix, "*xxx" matches the text after
        /// the star as a suffix, and any other value must equal the file name. For example,
        /// "*.neon" matches "a.neon" and "composer.json" matches only that name. Both the filter
        /// and the predicate must pass.
        /// </summary>
        void IProjectFolderContentService.EnumerateFiles(Action<string> callback, string folder, string filter, Func<string, bool> predicate, CancellationToken cancellation)
        {
            if (callback is null)
            {
                return;
            }

            var filterPredicate = default(Func<string, bool>);
            if (!string.IsNullOrEmpty(filter))
            {
                if (filter[0] == '.')
                {
                    filterPredicate = _path => _path.EndsWith(filter, StringComparison.OrdinalIgnoreCase);
                }
                else if (filter[0] == '*')
                {
                    filterPredicate = _path => _path.AsSpan().EndsWith(filter.AsSpan(1), StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    filterPredicate = _path => PathUtils.GetFileName(_path.AsSpan()).Equals(filter, StringComparison.OrdinalIgnoreCase);
                }
            }

            bool filterMatch = false;

            var visited = HashSetPool<string>.Shared.Allocate();
            try
            {

                var folders = _folders;
                for (int i = 0; i < folders.Count && !filterMatch && !cancellation.IsCancellationRequested; i++)
                {
                    var projectDir = folders[i].Uri.Uri;

                    // When a folder is given, only a registered folder that contains it is used.
                    // The walk then starts at the given folder, and filterMatch ends the loop
                    // after that one walk. If no registered folder contains it, nothing is
                    // enumerated.
                    if (folder != null)
                    {
                        if (!PathUtils.IsSubPath(projectDir.AsSpan(), folder.AsSpan(), out _, StringComparison.InvariantCultureIgnoreCase))
                        {
                            continue;
                        }
                        else
                        {
                            projectDir = folder;
                            filterMatch = true;
                        }
                    }

                    EnumerateFilesInFolder(projectDir, fpath =>
                    {
                        if (filterPredicate is null || filterPredicate(fpath))
                        {
                            if (predicate is null || predicate(fpath))
                            {
                                callback(fpath);
                            }
                        }
                    }, false, visited, cancellation);
                }
            }
            finally
            {
                HashSetPool<string>.Shared.Free(visited);
            }
        }

        IEnumerable<string> IProjectFolderContentService.EnumerateFiles(string suffix)
        {
            // A bare extension gets a leading dot, so "json" becomes ".json".
            suffix = string.IsNullOrEmpty(suffix) ? string.Empty : (suffix[0] == '.' ? suffix : "." + suffix);

            // Results are collected eagerly across every folder before the list is returned. Paths
            // are matched without case.
            List<string> result = new List<string>();

            var visited = HashSetPool<string>.Shared.Allocate();
            try
            {
                for (int i = 0; i < _folders.Count; i++)
                {
                    EnumerateFilesInFolder(_folders[i].Uri.Uri, fpath =>
                    {
                        if (fpath.EndsWithOrdinalIgnoreCase(suffix))
                        {
                            result.Add(fpath);
                        }
                    }, false, visited);
                }
            }
            finally
            {
                HashSetPool<string>.Shared.Free(visited);
            }
            

            return result;
        }

        /// <summary>
        /// The first registered workspace folder; null while there is none.
        /// </summary>
        string IProjectFolderContentService.FullPath => _folders.Count != 0 ? _folders[0].Uri.Uri : null;

        /// <summary>
        /// Explicit interface event backed by a private delegate. FireFileEvent raises it with this
        /// project as sender.
        /// </summary>
        event EventHandler<FolderContentChangedEventArgs> IProjectFolderContentService.FileEvent { add => _file_event += value; remove => _file_event -= value; }

        event EventHandler<FolderContentChangedEventArgs> _file_event;

        internal void FireFileEvent(FolderContentChangedEventArgs e) => _file_event?.Invoke(this, e);

        internal void ReportException(Exception exception)
        {
            // Exceptions go to telemetry rather than the message log.
            _workspace?.MessageWriter.WriteTelemetry(TelemetryParams.Exception(exception));
        }

        /// <summary>
        /// Presents the project's phar collection as one reference set. The collection's
        /// ReferencesChanged is re-raised with this object as sender until Dispose unsubscribes.
        /// References always reflects the collection's current projects.
        /// </summary>
        internal sealed class PharReferences : IProjectReferences, IDisposable
        {
            readonly WorkspaceProject _project;
            PharProjectsCollection Collection => _project.PharProjectsCollection;

            public PharReferences(WorkspaceProject project)
            {
                _project = project ?? throw new ArgumentNullException(nameof(project));

                // ensure PharProjects
                _project.PharProjectsCollection.ReferencesChanged += OnReferencesChanged;
            }

            private void OnReferencesChanged(object collection, RefrencesChangedEventArgs args) => ReferencesChanged?.Invoke(this, args);

            public void Dispose()
            {
                Collection.ReferencesChanged -= OnReferencesChanged;
            }

            public IEnumerable<IReference> References => Collection.Projects;

            public event EventHandler<RefrencesChangedEventArgs> ReferencesChanged;
        }

        /// <summary>
        /// Gets value determining whether the workspace has some folders registered.
        /// </summary>
        public bool HasFolders => _folders.Count != 0;

        /// <summary>
        /// When set, Composer nodes are off, MissingDependency warnings are suppressed, and the
        /// hint and unused-function workers do not run.
        /// </summary>
        public bool IsWasm { get; set; }

        /// <summary>
        /// The declaration order matters: UpdateLazy compares these values as integers, so a later
        /// member counts as a wider scope.
        /// </summary>
        public enum AnalysisScope
        {
            None,
            Opened,
            Errored,
            All,
        }
    }
}
