using System.Buffers;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.LanguageServer.Project.Errors
{
    /// <summary>
    /// Reusable error bucket handling errors for a workspace.
    /// Provides setters for changed errors and tracks the dirty state of changes per file.
    /// Provides getter for dirty changes (by clearing dirty state).
    ///
    /// These are internal errors only. They could be only invalidated and recomputed.
    /// Everything else should be done by the caller.
    /// </summary>
    internal class ErrorBucket
    {
        public enum ErrorTypes { Parser, Analysis, Hints, UnusedDeclarations, Count };

        public struct ErrorsSnapshot
        {
            /// <summary>
            /// Original errors.
            /// </summary>
            public readonly CommonError[] errors;

            /// <summary>
            /// Source of the errors.
            /// </summary>
            public readonly PhpSourceUnit? source;

            /// <summary>
            /// <c>True</c> if instance contains no errors or the source instance has been discarded.
            /// </summary>
            public bool IsEmpty => source == null || errors == null || errors.Length == 0;

            public ErrorsSnapshot(CommonError[] errors, PhpSourceUnit? source)
            {
                // A null array is replaced with the shared empty array, so readers can take Length
                // without a null check.
                this.errors = errors ?? CommonError.EmptyArray;
                // An empty list drops the source reference, so IsEmpty holds and
                // RemoveAnalysisErrors or RemoveHints never read a stale source from it.
                this.source = (this.errors.Length != 0) ? source : null;
            }
        }

        public readonly struct FileErrors
        {
            public ClientUri Uri { get; }
            public ErrorsSnapshot[] Errors { get; }
            public bool HasErrors => !IsEmpty;

            /// <summary>
            /// Parser errors.
            /// </summary>
            public ErrorsSnapshot ParserErrors => this.Errors[0];

            /// <summary>
            /// Analysis errors.
            /// </summary>
            public ErrorsSnapshot AnalysisErrors => this.Errors[1];

            /// <summary>
            /// Hints errors.
            /// </summary>
            public ErrorsSnapshot HintErrors => this.Errors[2];

            /// <summary>
            /// Unused declaration errors.
            /// </summary>
            public ErrorsSnapshot UnusedDeclarationsErrors => this.Errors[3];

            public bool IsEmpty
            {
                get
                {
                    var errors = this.Errors;
                    // Relies on ErrorTypes.Count being 4. A new error type must be added here as
                    // well.
                    return errors[0].IsEmpty && errors[1].IsEmpty && errors[2].IsEmpty && errors[3].IsEmpty;
                }
            }

            public FileErrors(ClientUri uri)
            {
                this.Uri = uri;
                this.Errors = new ErrorsSnapshot[(int)ErrorTypes.Count];
            }
        }

        readonly System.Collections.Concurrent.ConcurrentDictionary<ClientUri, bool> _dirty = new();
        readonly System.Collections.Concurrent.ConcurrentDictionary<ClientUri, bool> _dirtyPriority = new(4, 4);
        readonly System.Collections.Concurrent.ConcurrentDictionary<ClientUri, FileErrors> _errors = new();

        public IEnumerable<FileErrors> Errors => _errors.Values;

        public bool IsEmpty => _errors.IsEmpty;

        /// <summary>
        /// Marks every file that has errors for a full report in the normal lane.
        /// </summary>
        public void AllDirty()
        {
            foreach (var e in _errors)
            {
                _dirty[e.Key] = true;
            }
        }

        /// <summary>
        /// Gets list of dirty errors. Errors are no longer marked as dirty since this call.
        /// </summary>
        public IList<FileErrors> GetDirtyErrors(int limit, bool hasPriority)
        {
            if (limit > 0)
            {
                // While any priority entries remain, they are handed out first, even when
                // hasPriority is false, so open documents are reported before background files.
                var dirty = hasPriority || _dirtyPriority.Count != 0
                    ? _dirtyPriority
                    : _dirty;

                if (dirty.Count != 0)
                {
                    using (ListPool<FileErrors>.Scoped(out var list))
                    {
                        foreach (var pair in dirty)
                        {
                            var uri = pair.Key;
                            // TryRemove only succeeds for one caller, so a concurrent caller
                            // cannot return the same file twice. An entry marked dirty again after
                            // removal is picked up by a later call.
                            if (dirty.TryRemove(uri, out _))
                            {
                                // The file has no errors left or has been removed, so an empty
                                // record is returned, letting the client clear what it shows.
                                if (!_errors.TryGetValue(uri, out var errors))
                                {
                                    errors = new FileErrors(uri);
                                }

                                list.Add(errors);

                                // Entries left over when the limit is reached stay dirty for the
                                // next call.
                                if (list.Count >= limit)
                                {
                                    break;
                                }
                            }
                        }

                        if (list.Count != 0)
                        {
                            // The pooled list goes back to the pool at the end of the scope, so it
                            // is copied into an array first.
                            return list.ToArray();
                        }
                    }
                }
            }

            // Returned for a limit of zero or less and when nothing is dirty.
            return Array.Empty<FileErrors>();
        }

        public bool TryGetFileErrors(ClientUri uri, out FileErrors errors) => _errors.TryGetValue(uri, out errors);

        /// <summary>
        /// Sets the parser errors for a file.
        /// </summary>
        public void UpdateParserErrors(CommonError[] errors, SourceUnit source)
        {
            if (source is PhpSourceUnit phpsource)
            {
                // Without an AST no analysis can run, so old analysis errors are cleared, except
                // for documents open in the editor.
                if (source.Ast == null)
                {
                    // remove all the other error types for this file except for Parser

                    if (!phpsource.IsInEditor)
                    {
                        // do not reset Analysis errors for in-editor files (open document)
                        UpdateAnalysisErrors([], source);
                    }
                }

                UpdateErrors(errors, ErrorTypes.Parser, phpsource, phpsource.IsInEditor);
            }
        }

        /// <summary>
        /// Sets the analysis errors for a file.
        /// </summary>
        public void UpdateAnalysisErrors(CommonError[] errors, SourceUnit source)
        {
            if (source is PhpSourceUnit phpsource)
            {
                UpdateErrors(errors, ErrorTypes.Analysis, phpsource, phpsource.IsInEditor);
            }
        }

        /// <summary>
        /// Sets the hint errors for a file.
        /// </summary>
        public void UpdateHints(CommonError[] errors, PhpSourceUnit source)
        {
            // Hints and unused declarations always go to the priority lane.
            UpdateErrors(errors, ErrorTypes.Hints, source, true);
        }

        /// <summary>
        /// Sets the unused declaration errors for a file.
        /// </summary>
        public void UpdateUnusedDeclarations(CommonError[] errors, PhpSourceUnit source)
        {
            UpdateErrors(errors, ErrorTypes.UnusedDeclarations, source, true);
        }

        public void RemoveAnalysisErrors(ClientUri uri)
        {
            if (_errors.TryGetValue(uri, out var file))
            {
                if (!file.AnalysisErrors.IsEmpty)
                {
                    // The source stored in the snapshot is used because this method only gets a
                    // URI, and a non-empty snapshot always holds a source. This change goes to the
                    // normal lane.
                    UpdateErrors([], ErrorTypes.Analysis, file.AnalysisErrors.source!, false);
                }
            }
        }

        public void RemoveHints(ClientUri uri)
        {
            if (_errors.TryGetValue(uri, out var file))
            {
                if (!file.HintErrors.IsEmpty)
                {
                    UpdateErrors([], ErrorTypes.Hints, file.HintErrors.source!, false);
                }
            }
        }

        /// <summary>
        /// Called when the node is physically removed from workspace.
        /// </summary>
        public void NodeRemoved(ClientUri uri)
        {
            if (_errors.TryRemove(uri, out _))
            {
                // Marked dirty so the next report sends an empty list for the removed file.
                _dirty[uri] = true;
            }
        }

        bool UpdateErrors(CommonError[] nerrors, ErrorTypes type, PhpSourceUnit source, bool hasPriority)
        {
            var uri = ClientUri.CreateRaw(source.FilePath);

            // Clearing errors for a file with no entry would only create an empty record, so
            // nothing is added or marked.
            if (nerrors.Length == 0 && !_errors.ContainsKey(uri))
                return false;

            var errors = _errors.GetOrAdd(uri, _uri => new FileErrors(_uri));

            // Taken by reference into the array shared with the dictionary entry, so assigning
            // here updates the stored FileErrors in place even though the struct was copied out.
            ref ErrorsSnapshot error = ref errors.Errors[(int)type];

            // The same source with equal errors means nothing changed, so the file is not marked
            // dirty again. A new source instance always counts as a change.
            if (!ReferenceEquals(error.source, source) || !ErrorsEqual(error.errors, nerrors))
            {
                error = new ErrorsSnapshot(nerrors, source);

                // mark dirty
                (hasPriority ? _dirtyPriority : _dirty)[uri] = true;

                // Once every kind of error is empty, the file entry is dropped, while the dirty
                // mark stays so the cleared state is still reported.
                if (errors.HasErrors == false)
                {
                    _errors.TryRemove(uri, out _);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Only span, severity and error id are compared, so a change only in message text is not
        /// seen as a change.
        /// </summary>
        static bool ErrorsEqual(CommonError a, CommonError b) => a.Span == b.Span && a.Severity == b.Severity && a.ErrorInfo.Id == b.ErrorInfo.Id;           // just check basic properties for now
        static bool ErrorsEqual(CommonError[] a, CommonError[] b)
        {
            if (ReferenceEquals(a, b)) return true;

            if (a == null || b == null || a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (!ErrorsEqual(a[i], b[i])) return false;
            }

            return true;
        }
    }
}
