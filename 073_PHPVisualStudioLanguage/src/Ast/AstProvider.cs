using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using static Renvilia.PHP.Syntax.Lexer;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Editor;
using static PHP.VisualStudio.Language.EditorParts;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.VisualStudio.Language.Ast
{
    /// <summary>
    /// Provides snapshot AST and additionally also yields the latest available AST.
    /// </summary>
    internal sealed class AstProvider : IDisposable
    {
        /// <summary>
        /// Processing state flags.
        /// </summary>
        [Flags]
        private enum State
        {
            /// <summary>
            /// These are bit flags that are combined and cleared independently.
            /// </summary>
            None = 0,
            PendingChange = 4,
            AstChanged = 8,
            ErrorsChanged = 16,
        }

        /// <summary>
        /// Included error sources.
        /// </summary>
        internal static readonly ErrorSource[] ErrorSources = new ErrorSource[] { ErrorSource.Parsing, ErrorSource.Outlining, ErrorSource.Analysis };

        /// <summary>
        /// Error source.
        /// </summary>
        public enum ErrorSource
        {
            Parsing,
            Outlining,
            Analysis,

            /// <summary>
            /// Not a real source. It sizes the per-source error array and bounds-checks indexes, so
            /// it must stay last.
            /// </summary>
            Count
        }

        /// <summary>
        /// Errors grouped to the related snapshot.
        /// </summary>
        public struct ErrorItems
        {
            private Microsoft.VisualStudio.Text.ITextVersion _textVersion;
            private CommonError[] _errors;

            /// <summary>
            /// Source snapshot related to errors.
            /// </summary>
            public Microsoft.VisualStudio.Text.ITextVersion TextVersion
            {
                get => _textVersion;
                set => _textVersion = value;
            }

            /// <summary>
            /// Reported errors.
            /// Never <c>null</c>.
            /// </summary>
            public CommonError[] Errors
            {
                // Returns an empty array when unset, so callers never see null.
                get => _errors ?? ArrayUtils<CommonError>.Empty;
                set => _errors = value;
            }

            /// <summary>
            /// Determines the item contains given error id.
            /// </summary>
            public bool Has(int errId) => _errors != null && _errors.Any(err => err.ErrorInfo.Id == errId);
        }

        /// <summary>
        /// Associate provider with given text buffer or retrieves associated one.
        /// </summary>
        public static AstProvider GetProvider(Microsoft.VisualStudio.Text.ITextBuffer buffer)
        {
            PHP.VisualStudio.ExceptionUtils.ThrowIfNull(buffer);

            // The constructor registers itself in the buffer properties. One provider per buffer
            // is kept this way, and a null entry is replaced.
            if (!buffer.Properties.TryGetProperty(typeof(AstProvider), out AstProvider provider) || provider == null)
                provider = new AstProvider(buffer);

            return provider;
        }

        private readonly Microsoft.VisualStudio.Text.ITextBuffer _buffer;
        private readonly ErrorItems[] _errors = new ErrorItems[(int)ErrorSource.Count];
        private readonly DelayAction _delay = new DelayAction();
        private readonly LinkedList<Microsoft.VisualStudio.Text.ITextSnapshot> _todo = new LinkedList<Microsoft.VisualStudio.Text.ITextSnapshot>();

        /// <summary>Delay before the initial buffer content is processed.</summary>
        static int FirstProcessBufferDelay => DevelopmentUtils.IsTesting ? 50 : 1000;

        /// <summary>Delay before pending buffer changes are processed.</summary>
        static int ProcessBufferDelay => DevelopmentUtils.IsTesting ? 10 : 250;

        /// <summary>Delay before changed errors are reported.</summary>
        static int ProcessErrorsDelay => DevelopmentUtils.IsTesting ? 10 : 500;

        /// <summary>
        /// Initializes the provider and associates it with the given buffer.
        /// </summary>
        private AstProvider(Microsoft.VisualStudio.Text.ITextBuffer buffer)
        {
            _buffer = buffer ?? throw new ArgumentNullException("buffer");
            // Registered before any event is hooked, so GetProvider finds this instance from then
            // on.
            buffer.Properties[typeof(AstProvider)] = this;

            buffer.PostChanged += buffer_PostChanged;
            buffer.Changed += buffer_Changed;
            buffer.ContentTypeChanged += buffer_ContentTypeChanged;

            _delay.Elapsed += delay_Elapsed;

            // An empty buffer is not queued. The first edit queues it through PostChanged.
            if (buffer.CurrentSnapshot.Length != 0)
            {
                _todo.AddFirst(buffer.CurrentSnapshot);
                _delay.InvokeAfter(FirstProcessBufferDelay);
            }
        }

        public void Dispose()
        {
            _delay.Dispose();

            _buffer.PostChanged -= buffer_PostChanged;
            _buffer.Changed -= buffer_Changed;
            _buffer.ContentTypeChanged -= buffer_ContentTypeChanged;

            _todo.Clear();
            _buffer.Properties.RemoveProperty(typeof(AstProvider));

            if (_document != null)
            {
                _document.FileActionOccurred -= Document_FileActionOccurred;
                _document = null;
            }
        }

        private void buffer_ContentTypeChanged(object sender, Microsoft.VisualStudio.Text.ContentTypeChangedEventArgs e)
        {
            // Any content type other than Phalanger detaches the provider, and a later GetProvider
            // call creates a fresh one.
            if (!e.AfterContentType.IsOfType("Phalanger"))
            {
                Dispose();
            }
        }

        #region Project

        /// <summary>
        /// Resolves project for the underlying buffer.
        /// </summary>
        private IProjectContainer ResolveProject()
        {
            // An explicit project container set on the buffer wins. After that comes a project
            // that also implements the container, then resolution through the text document.
            if (_buffer.Properties.TryGetProperty(typeof(IProjectContainer), out IProjectContainer proj) && proj != null)
            {
                return proj;
            }

            if (_buffer.Properties.TryGetProperty(typeof(IProject), out IProject pproject) && pproject is IProjectContainer projParser)
            {
                return projParser;
            }

            return Editor.TextDocumentExtension.ResolveProject(TextDocument);
        }

        #endregion

        #region TextDocument

        /// <summary>TextDocument associated with the buffer.</summary>
        Microsoft.VisualStudio.Text.ITextDocument _document;

        /// <summary>
        /// Gets value indicating whether current state invokes <see cref="AstChanged"/> event.
        /// The indicator is reset by <see cref="Raise_AstChanged"/>.
        /// </summary>
        bool InvokeAstChanged => (_state & State.AstChanged) != 0;

        /// <summary>
        /// Counterpart of InvokeAstChanged for errors. It is reset by Raise_ErrorsChanged.
        /// </summary>
        bool InvokeErrorsChanged => (_state & State.ErrorsChanged) != 0;

        /// <summary>
        /// Property set when current buffer is associated with VS Project so all the operations are performed agains the project.
        /// </summary>
        VsProjectContainer ProjectContainer => Project as VsProjectContainer;

        /// <summary>Gets the text document associated with the buffer.</summary>
        internal Microsoft.VisualStudio.Text.ITextDocument TextDocument
        {
            get
            {
                // Resolved lazily from the disk buffer and cached. While resolution fails it is
                // retried on each access, and on success the file-action handler is bound once.
                if (_document == null)
                {
                    // resolve from related disk buffer
                    Microsoft.VisualStudio.Text.ITextBuffer diskbuffer = Classify.ClassifyUtils.GetDiskBuffer(_buffer);
                    if (diskbuffer != null && TextDocumentFactoryService.TryGetTextDocument(diskbuffer, out Microsoft.VisualStudio.Text.ITextDocument document) && document != null)
                    {
                        _document = document;

                        this.BindTextDocument(document);
                    }
                }

                return _document;
            }
        }

        private void BindTextDocument(Microsoft.VisualStudio.Text.ITextDocument document)
        {
            document.FileActionOccurred += Document_FileActionOccurred;
        }

        private void Document_FileActionOccurred(object sender, Microsoft.VisualStudio.Text.TextDocumentFileActionEventArgs e)
        {
            var ast = LatestSnapshotAst;
            if (ast != null)
            {
                var projectHierarchy = Project as ProjectHierarchy;
                if (projectHierarchy != null)
                {
                    var node = GlobalCodeNode.GetNode(ast);
                    var flags = default(ContainerUpdateFlags);
                    if (e.FileActionType == Microsoft.VisualStudio.Text.FileActionTypes.ContentSavedToDisk)
                    {
                        flags |= ContainerUpdateFlags.ContentAsSaved;
                    }

                    var snapshot = ast.ContainingSourceUnit.GetTextSnapshot();
                    if (snapshot != null)
                    {
                        if (e.FileActionType == Microsoft.VisualStudio.Text.FileActionTypes.DocumentRenamed)
                        {
                            // A rename drops the node under the old name and reparses. If the
                            // reparse produces an AST, ProcessSnapshot has already updated the
                            // project.
                            projectHierarchy.RemoveNode(node.FileName);
                            if (ProcessSnapshot(snapshot))
                            {
                                return;
                            }
                        }

                        if (TextDocument != null && !TextDocument.IsWatchWindowFile() && !Utils.IsAutogeneratedFile(FilePath))
                        {
                            projectHierarchy.UpdateNode(node, snapshot.GetText(), flags);
                        }
                    }
                }
            }
        }

        #endregion

        #region AST Parsing/Analysis

        /// <summary>
        /// Gets value indicating that we are waiting for the current state to be proceeded.
        /// </summary>
        public bool PendingChange => (_state & State.PendingChange) != 0;

        /// <summary>
        /// State.
        /// </summary>
        State _state;

        /// <summary>
        /// Latest parsed AST.
        /// </summary>
        GlobalCode _ast;

        private void buffer_Changed(object sender, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
        {
        }

        private void buffer_PostChanged(object sender, EventArgs e)
        {
            var snapshot = _buffer.CurrentSnapshot;
            // Every change is queued, undo and redo back to earlier content too, so the AST and
            // errors follow the text the buffer shows.
            EnqueueChange(snapshot);

            _delay.InvokeAfter(ProcessBufferDelay);
        }

        /// <summary>
        /// Adds the snapshot to the queue of snapshots to be processed.
        /// </summary>
        private void EnqueueChange(Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
        {
            lock (_todo)
            {
                _state |= State.PendingChange;
                // Newest first: DequeueChange takes the latest snapshot, and the older ones are
                // pruned once it parses.
                _todo.AddFirst(snapshot);
            }
        }

        /// <summary>
        /// Takes the most recent snapshot to be processed, or <c>null</c>.
        /// </summary>
        private Microsoft.VisualStudio.Text.ITextSnapshot DequeueChange()
        {
            // An unlocked fast-path check, repeated under the lock because another thread may have
            // emptied the list in between.
            if (_todo.First != null)
            {
                lock (_todo)
                {
                    if (_todo.First != null)
                    {
                        var snapshot = _todo.First.Value;
                        _todo.RemoveFirst();
                        return snapshot;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes queued snapshots older than given version number.
        /// </summary>
        private void RemoveOlderChanges(int versionnumber)
        {
            if (_todo.First == null)
            {
                return;
            }

            lock (_todo)
            {
                LinkedListNode<Microsoft.VisualStudio.Text.ITextSnapshot> next;
                for (var node = _todo.First; node != null; node = next)
                {
                    next = node.Next;
                    if (node.Value.Version.VersionNumber < versionnumber)
                    {
                        _todo.Remove(node);
                    }
                }
            }
        }

        private void delay_Elapsed(object sender, EventArgs e)
        {
            // At most 8 snapshots per tick. Any remainder is rescheduled below so one tick does
            // not run too long.
            for (int i = 0; i < 8; i++)
            {
                var snapshot = DequeueChange();
                if (snapshot == null)
                {
                    break;
                }

                if (ProcessSnapshot(snapshot))
                {
                    // Once a newer snapshot has parsed, the older queued ones are dropped so they
                    // are not reparsed.
                    RemoveOlderChanges(snapshot.Version.VersionNumber);
                }
            }

            if (_todo.First == null)
            {
                // PendingChange is cleared only when the queue is empty. It also picks the save
                // flag in ProcessSnapshot.
                _state &= ~State.PendingChange;
            }
            else
            {
                _delay.InvokeAfter(ProcessBufferDelay);
            }

            if ((_state & (State.AstChanged | State.ErrorsChanged)) != 0)
            {
                if ((_state & State.AstChanged) != 0)
                {
                    Raise_AstChanged();
                }

                if ((_state & State.ErrorsChanged) != 0)
                {
                    Raise_ErrorsChanged();
                }
            }
        }

        /// <summary>
        /// Parses given snapshot and updates the AST, errors and the project.
        /// </summary>
        /// <returns>Whether the AST was updated.</returns>
        private bool ProcessSnapshot(Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
        {
            CommonError[] errors = null;
            AstSourceUnit unit = null;
            try
            {
                unit = CodeParserHelper.ParseCode(this.Project, TextDocument, snapshot, out errors);
            }
            catch { }

            if (unit != null)
            {
                var project = ProjectContainer;
                bool update = project != null && TextDocument != null && !TextDocument.IsWatchWindowFile() && !Utils.IsAutogeneratedFile(FilePath);
                // Content is flagged as saved only when no change is pending.
                var flags = PendingChange ? default(ContainerUpdateFlags) : ContainerUpdateFlags.ContentAsSaved;

                // Parse errors are published only for the buffer's current snapshot and only when
                // a VS project container exists. This keeps errors matched to the visible text.
                if (snapshot == snapshot.TextBuffer.CurrentSnapshot && project != null)
                {
                    SetErrors(ErrorSource.Parsing, errors, snapshot.Version);

                    if (update)
                    {
                        project.UpdateErrors(unit, errors);
                    }

                    // Any syntax error marks the project update so the container can treat the
                    // content as broken.
                    for (int i = 0; i < errors.Length; i++)
                    {
                        if (errors[i].ErrorInfo.Id == FatalErrors.SyntaxError.Id)
                        {
                            flags |= ContainerUpdateFlags.HasSyntaxError;
                            break;
                        }
                    }
                }

                if (unit.Ast != null)
                {
                    // The AST is replaced even when the snapshot is stale, so Ast always holds the
                    // most recently parsed tree.
                    _ast = unit.Ast;
                    _state |= State.AstChanged;

                    var node = GlobalCodeNode.GetNode(unit.Ast);
                    if (update)
                    {
                        project.UpdateNode(node, snapshot.GetText(), flags);
                    }

                    GuardedOperations.RaiseEvent(this, AstParsed, unit.Ast);
                    return true;
                }
            }

            return false;
        }

        private void Raise_AstChanged()
        {
            if (InvokeAstChanged)
            {
                // The flag is cleared before raising, so a handler that triggers more processing
                // can set it again.
                _state &= ~State.AstChanged;
                GuardedOperations.RaiseEvent(this, AstChanged);
            }
        }

        private void Raise_ErrorsChanged()
        {
            if (InvokeErrorsChanged)
            {
                _state &= ~State.ErrorsChanged;
                GuardedOperations.RaiseEvent(this, ErrorsChanged);
            }
        }

        /// <summary>
        /// Gets the project instance the related syntax unit is associated to.
        /// If parsed out of the project, it returnes <c>null</c>.
        /// </summary>
        public IProjectContainer Project
        {
            // Cached on first use. A null result is not cached, so resolution is retried on later
            // accesses.
            get { return _project ?? (_project = this.ResolveProject()); }
        }
        IProjectContainer _project;

        /// <summary>
        /// Event fired whenever the AST is "updated", any change took place.
        /// </summary>
        public event EventHandler AstChanged;

        /// <summary>
        /// Event fired when errors are changed.
        /// </summary>
        public event EventHandler ErrorsChanged;

        /// <summary>Fired when syntax tree is parsed.</summary>
        public static event EventHandler<GlobalCode> AstParsed;

        /// <summary>
        /// Underlying buffer.
        /// </summary>
        public Microsoft.VisualStudio.Text.ITextBuffer TextBuffer => _buffer;

        /// <summary>
        /// Gets the current source file path.
        /// Can be <c>null</c> in case of completion.
        /// </summary>
        public string FilePath
        {
            get
            {
                var doc = TextDocument;
                return doc != null ? doc.FilePath : null;
            }
        }

        /// <summary>
        /// An "unsynchronized" source code AST representation.
        /// </summary>
        public GlobalCode Ast
        {
            get
            {
                // Used without forcing a parse, so it may lag behind the buffer. When nothing has
                // parsed yet, the project's node AST is used, or an empty AST built from the
                // current text. Either result is cached.
                var result = _ast;
                if (result == null)
                {
                    // search within project first:
                    var project = ProjectContainer;
                    if (project != null && this.FilePath != null)
                    {
                        var fileinfo = project.GetNode(this.FilePath);
                        if (fileinfo != null)
                        {
                            result = fileinfo.Ast;
                        }
                    }

                    // create empty one otherwise:
                    if (result == null)
                    {
                        var snapshot = _buffer.CurrentSnapshot;
                        result = CodeParserHelper.CreateEmptyAst(project, this.FilePath, snapshot.GetText(), snapshot);
                    }

                    _ast = result;
                }

                return result;
            }
        }

        /// <summary>
        /// Force reparse against latest snapshot.
        /// Gets AST associated with latest buffer snapshot.
        /// </summary>
        public GlobalCode LatestSnapshotAst
        {
            get
            {
                // Forces the pending delayed processing to run now, which makes this getter a
                // synchronous reparse.
                _delay.InvokeNow();
                return this.Ast;
            }
        }

        /// <summary>
        /// Gets AST associated with current snapshot.
        /// Can be <c>null</c> if version differs from latest one.
        /// </summary>
        public GlobalCode CurrentSnapshotAst
        {
            get
            {
                var ast = LatestSnapshotAst;
                if (ast != null)
                {
                    var astSnapshot = ast.GetTextVersion();
                    // Compares reiterated versions, so an undo back to the parsed content still
                    // counts as current.
                    if (astSnapshot != null && astSnapshot.ReiteratedVersionNumber == _buffer.CurrentSnapshot.Version.ReiteratedVersionNumber)
                    {
                        return ast;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Gets last known parsing, outlining or analysis erros.
        /// </summary>
        public ErrorItems GetErrors(ErrorSource source)
        {
            int i = (int)source;
            // Count and values outside the enum are rejected.
            if (i < 0 || i >= (int)ErrorSource.Count)
            {
                throw new ArgumentException();
            }

            return _errors[i];
        }

        /// <summary>
        /// Sets analysis errors and update related error flags and timer.
        /// </summary>
        public void SetErrors(ErrorSource source, CommonError[] errors, Microsoft.VisualStudio.Text.ITextVersion textVersion)
        {
            var errs = new ErrorItems();
            var saved = _errors[(int)source];

            errs.TextVersion = textVersion;
            errs.Errors = errors;

            // Stored before the comparison, so the new set replaces the old one even when nothing
            // is reported as changed.
            _errors[(int)source] = errs;

            if (ReferenceEquals(textVersion, saved.TextVersion) == false || ArrayUtils<CommonError>.Equals(_errors[(int)source].Errors, saved.Errors) == false)
            {
                // Going from empty to empty raises nothing, even when the version differs.
                if (!saved.Errors.IsNullOrEmpty() || !errs.Errors.IsNullOrEmpty())
                {
                    _state |= State.ErrorsChanged;
                    _delay.InvokeAfter(ProcessErrorsDelay);
                }
            }
        }

        /// <summary>
        /// Gets a list of source tracked analysis errors.
        /// </summary>
        public List<CommonError> GetErrorsAt(ErrorSource source, Microsoft.VisualStudio.Text.ITextVersion targetVersion)
        {
            var resultSourceErrors = GetErrors(source);

            List<CommonError> result;

            if (resultSourceErrors.Errors != null && resultSourceErrors.Errors.Length > 0)
            {
                result = new List<CommonError>(resultSourceErrors.Errors.Length);
                foreach (var error in resultSourceErrors.Errors)
                {
                    var span = error.Span;
                    // A null target returns errors as stored. Otherwise each span is tracked from
                    // the version the errors were set for to the target. For example, a span at
                    // 10..15 moves to 13..18 after 3 characters are inserted before it.
                    if (targetVersion == null || ReferenceEquals(resultSourceErrors.TextVersion, targetVersion))
                    {
                        result.Add(error);
                    }
                    else
                    {
                        // deeply source-tracked error set in different snapshot
                        // => try track it:                        
                        result.Add(error.WithSpan(span.ToVsSpan().TrackSpan(resultSourceErrors.TextVersion, targetVersion).ToSpan()));
                    }
                }
            }
            else
            {
                result = new List<CommonError>();
            }

            return result;
        }

        public List<CommonError> GetErrorsAt(Microsoft.VisualStudio.Text.ITextVersion targetVersion, params ErrorSource[] sources)
        {
            // Throws on a null array of sources, while an empty array yields an empty list.
            ExceptionUtils.ThrowIfNull(sources);

            var result = new List<CommonError>();
            foreach (var source in sources)
            {
                result.AddRange(GetErrorsAt(source, targetVersion));
            }

            return result;
        }

        #endregion
    }
}
