/*
 * Keeps the PHP source files of one or more workspace folders and drives their parsing, analysis
 * and error reporting. Adding a folder or changing exclusions walks the folder tree, filters it by
 * extension and ignore rules, and queues one ParseTask per file. Each task reads its file and
 * calls UpdateFile, which reuses any existing unit's text and tokens, parses, stores the AST and
 * publishes errors. When the last counted ParseTask is disposed, the whole project is reanalysed,
 * and IsLoadPending stays true while any are counted. UpdateFile and RemoveFile set _newDirtyNode,
 * which wakes ProcessDirtyNodes so it turns dirty nodes into AnalyseTasks.
 */
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Errors;
using Renvilia.PHP.LanguageServer.Project.SignatureHelp.Composers;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Helpers;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Validation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Holds a collection of source units within a project.
    /// </summary>
    internal partial class WorkspaceProject : ProjectContainer
    {
        private IReference[] _refs;

        /// <summary>
        /// Auto-reset signal, set after every file update or removal; ProcessDirtyNodes resets it
        /// and then waits on it for up to three seconds when no dirty node is pending.
        /// </summary>
        private readonly AutoResetEvent _newDirtyNode = new AutoResetEvent(false);

        /// <summary>
        /// Extra PHP extensions beyond .php, stored with the leading dot as taken from "*."
        /// filters, e.g. ".phtml".
        /// </summary>
        readonly HashSet<string> _phpExtensions = new HashSet<string>();

        /// <summary>
        /// Folder names that are matched exactly against the last segment of each visited folder;
        /// SetExcludedFolders rebuilds them from the defaults plus plain names.
        /// </summary>
        readonly HashSet<string> _ignoredFolders = new HashSet<string>();

        /// <summary>
        /// Regexes built from exclusion globs that contain a slash, backslash or asterisk, tested
        /// against full file paths.
        /// </summary>
        readonly List<Regex> _ignoredFilesRegexp = new List<Regex>();

        readonly string _projectName;

        /// <summary>
        /// Workspace folders in the order they were added; the first one defines ProjectDir.
        /// </summary>
        readonly List<WorkspaceFolder> _folders = new List<WorkspaceFolder>();

        /// <summary>Gets value indicating the workspace folders containes some files.</summary>
        public bool HasFolders => _folders.Count != 0;

        public ErrorBucket Errors { get; }

        TaskQueue Tasks => TaskQueue.Instance;

        /// <summary>
        /// A new array is built on each access, so no caller shares the array.
        /// </summary>
        private static string[] DefaultIgnoredFolders => new[] { ".git", ".svn", ".hg", ".DS_Store", ".vscode", ".vs", ".", "..", };

        private bool IsIgnoredFileName(string fname)
        {
            // Returns true on the first pattern that matches; a pattern that throws while matching
            // counts as no match, and the remaining patterns are still tried.
            for (int i = 0; i < _ignoredFilesRegexp.Count; i++)
            {
                try
                {
                    if (_ignoredFilesRegexp[i].IsMatch(fname))
                        return true;
                }
                catch
                {
                    // whatever?
                }
            }

            // nope
            return false;
        }

        /// <summary>
        /// Gets value indicating the name is a PHP file name.
        /// </summary>
        private bool IsPhpFile(string fname) =>
            Path.GetExtension(fname) == ".php" ||
            _phpExtensions.Contains(Path.GetExtension(fname) ?? string.Empty);

        /// <summary>
        /// Only filters of the form "*.ext" are kept: "*.phtml" stores ".phtml", which matches the
        /// form Path.GetExtension returns. Null, empty or differently shaped filters are ignored.
        /// </summary>
        public void AddFileFilter(string glob)
        {
            if (!string.IsNullOrEmpty(glob) && glob.StartsWith("*."))
            {
                _phpExtensions.Add(glob.Substring(1));
            }
        }

        static readonly char[] s_globChars = new[] { '\\', '/', '*', };

        /// <summary>
        /// Rebuilds the exclusion rules, then walks every workspace folder again. Files that are
        /// newly visible get a parse queued, and known files that the new rules hide are dropped.
        /// </summary>
        public async Task SetExcludedFolders(IEnumerable<string> globs)
        {
            // continue asynchronously
            await Task.Yield();

            // The defaults are restored first, so they apply whatever globs are given.
            _ignoredFolders.Clear();
            _ignoredFolders.UnionWith(DefaultIgnoredFolders);

            _ignoredFilesRegexp.Clear();

            foreach (var glob in globs)
            {
                if (!string.IsNullOrEmpty(glob))
                {
                    if (glob.IndexOfAny(s_globChars) < 0)
                    {
                        _ignoredFolders.Add(glob);
                    }
                    else
                    {
                        _ignoredFilesRegexp.Add(PathUtils.GlobToRegex(glob));
                    }
                }
            }

            // Awaiting Task.Yield hands control back to the caller before the file walk starts.
            await Task.Yield();

            // refresh project files (remove ignored files)
            var already = new HashSet<string>(FilesCount, FilePathComparer);

            // Collects in already every file that the new rules still reach, and queues a parse
            // only for files that have no node yet.
            for (int i = 0; i < _folders.Count; i++)
            {
                var folder = _folders[i].uri;
                // A folder that fails to enumerate leaves its files out of already, so they are
                // removed below.
                try
                {
                    foreach (var f in EnumeratePhpFilesInFolder(folder))
                    {
                        if (GetNode(PathUtils.NormalizePath(f)) == null)
                        {
                            UpdateFile(f);
                        }
                        already.Add(f);
                    }
                }
                catch
                {
                    // whatev?
                }

                await Task.Yield();
            }

            // Any known file that the walk did not find is now excluded or gone, so its node is
            // removed.
            var files = this.Files;
            for (int i = 0; i < files.Length; i++)
            {
                if (!already.Contains(files[i].FileName))
                {
                    RemoveNode(files[i].FileName);
                }
            }
        }

        public void SetProblemsSelector(string glob, Predicate<ErrorInfo> selector = null) => this.Errors.SetProblemsSelector(glob, selector);

        public void ClearProblemsSelector() => this.Errors.ClearProblemsSelector();

        public IEnumerable<string> GetFileFilters()
        {
            return _phpExtensions;
        }

        #region ParseTask

        /// <summary>
        /// Parses one file when the task queue invokes it. A static counter tracks live tasks: it
        /// rises in the constructor and falls on disposal.
        /// </summary>
        sealed class ParseTask : TaskBase, IDisposable
        {
            /// <summary>Gets count of <see cref="ParseTask"/>s that are queued.</summary>
            public static int Count => _count;
            static int _count;

            public ParseTask(WorkspaceProject workspaceProject, string fname)
            {
                // The task is counted at construction, so IsLoadPending becomes true as soon as a
                // file is queued, before the task runs.
                Interlocked.Increment(ref _count);

                Project = workspaceProject;
                // The path is normalized once here, so Invoke reads and registers the file under
                // the normalized path.
                FileName = PathUtils.NormalizePath(fname);
            }

            public WorkspaceProject Project { get; set; }

            public string FileName { get; set; }

            public override void Invoke()
            {
                // Reads the whole file from disk synchronously and passes its text to UpdateFile
                // with ParseOnly flags.
                Project.UpdateFile(FileName, File.ReadAllText(FileName), ContainerUpdateFlags.ParseOnly);
            }

            /// <summary>Enables the automatical project analysis when all files were parsed.</summary>
            void IDisposable.Dispose()
            {
                // enable automatical project analysis when all files were parsed
                if (Interlocked.Decrement(ref _count) == 0)
                {
                    // Only the disposal that brings the count to zero triggers this: with three
                    // files queued, the third disposal starts one reanalysis of the project.
                    Project.Analysis.ReanalyseProject();
                }
            }
        }

        #endregion

        #region AnalyseTask

        /// <summary>
        /// Analyses one dirty GlobalCodeNode through the project's Analysis when the task queue
        /// invokes it.
        /// </summary>
        sealed class AnalyseTask : TaskBase
        {
            public AnalyseTask(WorkspaceProject workspaceProject, GlobalCodeNode node)
            {
                Project = workspaceProject;
                Node = node;
            }

            public WorkspaceProject Project { get; set; }

            public GlobalCodeNode Node { get; set; }


            public override void Invoke()
            {
                Project.Analysis.AnalyseNode(Node);
            }
        }

        #endregion

        /// <summary>
        /// True while any ParseTask is counted, in addition to whatever the base class reports.
        /// </summary>
        public override bool IsLoadPending => ParseTask.Count > 0 || base.IsLoadPending;


        public override void Dispose()
        {
            // Disposes the queue obtained from TaskQueue.Instance before the base container is
            // disposed.
            Tasks.Dispose();

            base.Dispose();
        }

        public override int WarningLevel { get; set; }

        public override LanguageFeatures LanguageFeatures => base.LanguageFeatures;

        public override string ProjectName => _projectName;

        /// <summary>
        /// Empty when there are no folders; otherwise the normalized path of the first folder
        /// added.
        /// </summary>
        public override string ProjectDir => this._folders.Count == 0 ? string.Empty : PathUtils.NormalizePath(this._folders[0].uri);

        public override void UpdateErrors(SourceUnit unit, CommonError[] errors)
        {
            base.UpdateErrors(unit, errors);

            // Parser errors go both to the base container and to Errors, keyed by file path.
            this.Errors.UpdateParserErrors(unit.FilePath, errors, unit);
        }

        public override void UpdateAnalysisErrors(IFileInfo node, CommonError[] erritems)
        {
            // Unused use-alias diagnostics are appended to the analysis errors before they are
            // stored.
            erritems = EnumerableExtension.ToArraySafe(erritems.ConcatSafe(CheckUnusedUse(node)));
            this.Errors.UpdateAnalysisErrors(node.FileName, erritems, node.Ast.ContainingSourceUnit);
        }

        /// <summary>
        /// Returns one UnusedUseError per unused alias span. It returns an empty array when the
        /// node has no AstSourceUnit with code, or when no alias is unused.
        /// </summary>
        static CommonError[] CheckUnusedUse(IFileInfo node)
        {
            var unit = node.Ast?.ContainingSourceUnit as AstSourceUnit;
            if (unit != null && unit.Code != null)
            {
                var validator = new UnusedAliasAnalysis();
                validator.VisitGlobalCode(node.Ast);

                var unused = validator.UnusedAliases;
                if (unused != null && unused.Count != 0)
                {
                    return unused.Select(span => UnusedUseError.Instance.At(span)).ToArray();
                }
            }
            return Array.Empty<CommonError>();
        }

        public override IReference[] References => _refs;

        /// <summary>
        /// Parses a file's new text. When the file already has a unit, that unit's text source,
        /// token buffer and language features are reused, and the new text updates the source in
        /// place.
        /// </summary>
        public void UpdateFile(string fileName, string code, ContainerUpdateFlags flags, int version = 0)
        {
            AstSourceUnit unit = null;
            TextSource source = null;
            CodeSense.Parser.TokensBuffer bufferedtokens = null;
            LanguageFeatures languageFeatures;

            var existing = GetNode(fileName);
            if (existing != null && (unit = existing.Ast?.ContainingSourceUnit as AstSourceUnit) != null)
            {
                bufferedtokens = unit.TokensBuffer;
                source = unit.Code;
                languageFeatures = unit.LanguageFeatures;
            }
            else
            {
                // do not parse already parsed phar files
                if (fileName.EndsWith(".phar", StringComparison.Ordinal))
                    return;

                // A new file starts from the project's language features; a .phar file with no
                // existing unit is not parsed here.
                languageFeatures = this.LanguageFeatures;

                // default a simple PHP script (folder expressions) parsed as HTML
                if (!languageFeatures.HasFeature(LanguageFeatures.ShortOpenTags) &&
                    code.IndexOf("<?php", 0, Math.Min(code.Length, /*php tag has to be in the first 32KB*/1024 * 32), StringComparison.Ordinal) < 0)
                {
                    // If short open tags are off and no "<?php" appears in the first 32768
                    // characters, the file gets ShortOpenTags. A 100000-character file whose first
                    // "<?php" is at position 40000 also gets it.
                    languageFeatures |= LanguageFeatures.ShortOpenTags; // EchoInlineHtml is enabled at parser part
                }
            }

            // An existing text source is updated in place with the new code and version; otherwise
            // a fresh source is built.
            if (source != null)
            {
                source.UpdateText(code, version);
            }
            else
            {
                source = new TextSource(code, version);
            }

            // The temporary unit receives the previous token buffer, if there is one.
            var tmp = new AstSourceUnit(source, fileName, languageFeatures) { TokensBuffer = bufferedtokens };

            CommonError[] errors;
            // When parsing yields no AST for a file that already had a unit, the old AST stays in
            // place and is only flagged as having a syntax error.
            if (!ParseUnit(tmp, this, code, 0, this.LanguageFeatures, this.IsPureLanguage, out errors) && unit != null)
            {
                // on syntax error, keep old AST
                unit.HasSyntaxError = true;
            }
            else
            {
                // Reached when parsing succeeded, or when it failed for a file with no previous
                // unit. In the second case an empty AST is built, so the file still gets a node.
                if (tmp.Ast == null)
                {
                    // parse empty unit
                    tmp.ParseEmptyAst();
                }

                UpdateNode(GlobalCodeNode.GetNode(tmp.Ast), code, flags); // emit AST and load dependencies
            }

            // Errors from the new parse are published in both branches, even when the old AST is
            // kept.
            UpdateErrors(tmp, errors); // emit errors

            // periodically collect garbage
            if (Interlocked.Increment(ref _updateCounter) >= 256)
            {
                // Every 256th update resets the counter and forces a full collection, so a bulk
                // load of 512 files triggers GC.Collect twice.
                _updateCounter = 0;
                GC.Collect();
            }

            // Wakes ProcessDirtyNodes so it picks up the updated node without waiting for its
            // timeout.
            _newDirtyNode.Set();
        }

        private int _updateCounter;

        public void RemoveFile(string fileName)
        {
            // The path is normalized in the same way as ParseTask file names before the node is
            // removed.
            RemoveNode(PathUtils.NormalizePath(fileName));

            _newDirtyNode.Set();
        }

        /// <summary>
        /// Parses on the calling thread with a fresh error collection, attaches the results to the
        /// unit and returns whether an AST was produced.
        /// </summary>
        internal static bool ParseUnit(AstSourceUnit unit, IProjectContainer project, string code, int version, LanguageFeatures features, bool isPure, out CommonError[] errors)
        {
            // parses AST in current thread
            var errorSink = new ErrorCollection();
            var sink = new PhpNodesFactory(unit, errorSink, isPure, features);
            // The syntax-error flag is then OR-ed with any fatal error, so a flag already set on
            // the unit is never cleared here.
            unit.Parse(sink, errorSink, new BasicErrorRecovery());

            // syntax error regardless codedom
            unit.HasSyntaxError |= errorSink.HasFatalError;
            errors = errorSink.GetErrors();

            // emit additional information
            SetProperties(unit, project, sink, errors);

            return unit.Ast != null;
        }

        /// <summary>
        /// Attaches the project and each non-empty declaration list to the unit as typed
        /// properties. When parsing produced no AST, only the project is attached.
        /// </summary>
        private static void SetProperties(SourceUnit unit, IProjectContainer project, PhpNodesFactory sink, CommonError[] errors)
        {
            IPropertyCollection properties = unit;
            if (project != null)
            {
                properties.SetProperty(project);
            }
            if (unit.Ast != null)
            {
                if (sink != null)
                {
                    if (sink.AllTypes != null && sink.AllTypes.Count != 0)
                        properties.SetProperty(sink.AllTypes.ToArraySafe());

                    if (sink.AllFunctions != null && sink.AllFunctions.Count != 0)
                        properties.SetProperty(sink.AllFunctions.ToArraySafe());

                    if (sink.Constants != null && sink.Constants.Count != 0)
                        properties.SetProperty(sink.Constants.ToArraySafe());

                    if (sink.Namespaces != null && sink.Namespaces.Count != 0)
                        properties.SetProperty(sink.Namespaces.ToArraySafe());

                    if (sink.LambdaExpressions != null && sink.LambdaExpressions.Count != 0)
                        properties.SetProperty(sink.LambdaExpressions.ToArraySafe());
                }

                // syntax errors - add all errors
                if (errors != null && errors.Length != 0)
                {
                    // Errors are attached only when there is at least one and an AST exists.
                    properties.SetProperty(errors);
                }
            }
        }

        /// <summary>
        /// Recursively gathers PHP files under a folder, skipping folders whose own name is ignored
        /// and carrying on past folders that cannot be read.
        /// </summary>
        private IEnumerable<string> EnumeratePhpFilesInFolder(string pathOrUri)
        {
            var files = Enumerable.Empty<string>();

            // folder => uri as an absolute path
            string folder = PathUtils.NormalizePath(pathOrUri);
            // Path.GetFileName gives the last path segment, so ".../project/.git" is skipped along
            // with everything under it.
            if (!_ignoredFolders.Contains(Path.GetFileName(folder)))
            {
                try
                {
                    // Only the top level is listed here; subfolders are handled by the recursive
                    // calls below, so each one is checked against the folder-name rule.
                    files = files.ConcatSafe(
                        Directory.EnumerateFiles(folder, "*.*", SearchOption.TopDirectoryOnly)
                            .Where(IsPhpFile)
                            .Where(fname => !IsIgnoredFileName(fname))
                        );
                }
                catch
                {
                    // nevermind, try rest
                }

                try
                {
                    // files to enlist
                    var subfolders = Directory.GetDirectories(folder);
                    if (subfolders.Length != 0)
                    {
                        for (int i = 0; i < subfolders.Length; i++)
                        {
                            files = files.ConcatSafe(EnumeratePhpFilesInFolder(subfolders[i]));
                        }
                    }
                }
                catch
                {
                    // nevermind, try rest
                }
            }

            return files;
        }

        /// <summary>
        /// Queues a ParseTask; unique is false, so the same file may be queued more than once.
        /// </summary>
        public void UpdateFile(string fileNameOrUri)
        {
            // enqueue task for given file
            this.Tasks.Add(new ParseTask(this, fileNameOrUri), unique: false);
        }

        private void EnlistFiles(string pathOrUri)
        {
            EnumeratePhpFilesInFolder(pathOrUri)
                .ForEach(UpdateFile);
        }

        /// <summary>
        /// Drops every node under the normalized folder path.
        /// </summary>
        private void UnlistFiles(string pathOrUri)
        {
            RemoveNodesWithinDirectory(PathUtils.NormalizePath(pathOrUri));
        }

        /// <summary>Adds new workspace folder to project.</summary>
        /// <param name="folder">The folder.</param>
        public void AddFolder(WorkspaceFolder folder)
        {
            if (folder != null)
            {
                // A folder whose uri string is already present is ignored.
                for (int i = 0; i < _folders.Count; i++)
                {
                    if (_folders[i].uri == folder.uri)
                    {
                        // already contains the folder
                        return;
                    }
                }

                _folders.Add(folder);

                // Files are listed and queued on a thread-pool thread, so the caller returns at
                // once; any failure there is swallowed.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { EnlistFiles(folder.uri); }
                    catch { }
                });
            }
        }

        /// <summary>Removes the folder from project.</summary>
        /// <param name="folder">The folder to be removed.</param>
        public void RemoveFolder(WorkspaceFolder folder)
        {
            if (folder != null)
            {
                for (int i = 0; i < _folders.Count; i++)
                {
                    // Each entry with a matching uri is removed, together with the nodes under
                    // that folder.
                    if (_folders[i].uri == folder.uri)
                    {
                        _folders.RemoveAt(i);
                        UnlistFiles(folder.uri);
                    }
                }
            }
        }

        /// <summary>
        /// Runs until the project is disposed. It turns each dirty node into an AnalyseTask, and
        /// otherwise waits until _newDirtyNode is set or three seconds pass.
        /// </summary>
        private void ProcessDirtyNodes(object state)
        {
            while (!IsDisposed)
            {
                var next = Analysis.DequeueDirtyNode(IsLoadPending);
                if (next != null)
                {
                    this.Tasks.Add(new AnalyseTask(this, next), unique: false);
                }
                else
                {
                    // Resetting before the wait discards a stale signal, while an update that
                    // arrives after the reset still ends the wait early.
                    _newDirtyNode.Reset();
                    _newDirtyNode.WaitOne(3000);
                }
            }
        }
    }

    namespace Formatting
    {
        static class FormatSettingsExtensions
        {
            /// <summary>
            /// PSR2 gets PSR settings; WordPress and any other style fall back to
            /// PHPToolsFormatSettings. Both are built from the editor's tab size and insert-spaces
            /// option.
            /// </summary>
            public static PHP.Formatter.IFormatSettings GetFormatSettings(this CodeStyle style, FormattingOptions options)
            {
                switch (style)
                {
                    case CodeStyle.PSR2: return new PsrFormatSettings(options.TabSize, options.InsertSpaces);
                    case CodeStyle.WordPress:
                    default: return new PHPToolsFormatSettings(options.TabSize, options.InsertSpaces);
                }
            }
        }
    }
}
