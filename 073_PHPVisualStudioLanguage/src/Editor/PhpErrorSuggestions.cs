/*
 * Offers quick fixes for parse and analysis errors on the caret's line. Caret moves, text changes
 * and error-list changes each schedule an update through a 500 ms DelayAction. When it fires,
 * UpdateErrors runs a SuggestionResolver over the errors from both sources that intersect the
 * caret line, then caches the resulting actions with a tracking span for that line, and GetActions
 * returns that cache. The resolver turns each error into code-fix replacements; unknown simple
 * class names also get use-import, fully qualified and short-name replacements. After a full
 * update, caret moves skip recomputation while the caret stays inside the cached line.
 */
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Classify;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Refactoring;
using PHP.VisualStudio.Language.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PHP.VisualStudio.Language.Editor
{
    /// <summary>
    /// Actions for rapidly fixing code.
    /// </summary>
    class PhpErrorSuggestions : SuggestionSource
    {
        #region Analysis.Error resolver

        /// <summary>
        /// Helper class for providing suggestions for actions based on problem description.
        /// </summary>
        sealed class SuggestionResolver : ErrorVisitor
        {
            /// <summary>
            /// Owning source; gives the nested suggestions access to its buffer, view and AST
            /// provider.
            /// </summary>
            readonly PhpErrorSuggestions _provider;

            /// <summary>
            /// List of available suggestions.
            /// </summary>
            public List<IPhpSuggestedAction> Suggestions { get; } = new List<IPhpSuggestedAction>();

            public SuggestionResolver(PhpErrorSuggestions provider)
            {
                _provider = provider;
            }

            /// <summary>
            /// Used to provide suggestions for errors of given source intersecting <paramref name="line"/>.
            /// </summary>
            public void AcceptAt(ITextSnapshotLine line, AstProvider ast, AstProvider.ErrorSource source)
            {
                var items = ast.GetErrors(source);
                // Nothing is done when the error set carries no text version or holds no errors.
                if (items.TextVersion != null && items.Errors.Length > 0)
                {
                    // Error spans are in the coordinates of items.TextVersion, which can lag
                    // behind the editor, so the caret line is mapped back to that version before
                    // intersecting; e.g. if 10 characters were typed above the line since then,
                    // its span maps 10 characters earlier.
                    var monitored = SpanUtils.TrackSpan(line.Extent.Span, line.Snapshot.Version, items.TextVersion, SpanTrackingMode.EdgeExclusive);

                    foreach (var e in items.Errors)
                    {
                        if (e.Span.IntersectsWith(monitored.ToSpan()))
                        {
                            // Double dispatch: each error calls the Accept override for its own
                            // error type.
                            e.Accept(this);
                        }
                    }
                }
            }

            /// <summary>
            /// Looked up through the provider on every access, so it follows the project of the
            /// current AST.
            /// </summary>
            private IProjectContainer Project => _provider.Ast.Project;

            /// <summary>
            /// Visitor for errors.
            /// </summary>
            public override void AcceptCommonError(CommonError x)
            {
                // Each code fix the factory returns becomes a replacement over the error's span,
                // stamped with the AST's text version so Invoke can map it to the current
                // snapshot.
                foreach (var refactoring in RefactoringFactory.GetCodeFixes(Project, x))
                {
                    Suggestions.Add(new ReplacementSuggestion(_provider, refactoring.Error.Span.ToVsSpan(), _provider.Ast.Ast.GetTextVersion(), refactoring.Title, refactoring));
                }
            }

            /// <summary>
            /// Type-specific suggestions are added before the generic code fixes, which sets their
            /// order in the list.
            /// </summary>
            public override void AcceptUnknownTypeError(UnknownTypeError x)
            {
                AcceptUnknownType(x.TypeRef);
                AcceptCommonError(x);
            }

            /// <summary>
            /// <see cref="ReplacementSuggestion"/> of qualifier - if the class is in a namespace or the current context is in a namespace.
            /// </summary>
            private void IncludeAddNameSuggestion(QualifiedName qname, Span span, ITextVersion version, NamingContext naming)
            {
                // The qualification text is a leading backslash followed by the string form of
                // qname.
                var qnameSuggestion = new AddQualificationSuggestion(qname, _provider, span, version);

                var shortNameSuggestion = new AddShortNameSuggestion(qname, _provider, span, version, Renvilia.PHP.ControlFlow.NameUtils.ToShortString(qname, AliasKind.Type, naming));

                Suggestions.Add(qnameSuggestion);

                // The short name is added only when one exists and its text differs
                // case-insensitively from the qualified text, both as is and with a leading
                // backslash; a short form equal to the full name minus its backslash is dropped as
                // a duplicate.
                if (shortNameSuggestion.DisplayText != null &&
                    !StringUtils.EqualsInvariantIgnoreCase(qnameSuggestion.DisplayText, shortNameSuggestion.DisplayText) &&
                    !StringUtils.EqualsInvariantIgnoreCase(qnameSuggestion.DisplayText, "\\" + shortNameSuggestion.DisplayText))
                {
                    Suggestions.Add(shortNameSuggestion);
                }
            }

            /// <summary>
            /// For unknown class problem specified with exact syntactic model the suggestions related to this node will be provided.
            /// </summary>
            void AcceptUnknownType(TypeRef/*!*/tref)
            {
                // Only class references are handled; a translated reference is unwrapped to its
                // original type and checked again, and any other kind produces nothing.
                if (tref is ClassTypeRef cref)
                {
                    var name = cref.ClassName;

                    // the class definition is in global namespace
                    if (name.IsFullyQualifiedName)
                    {
                        // Qualified names that are not fully qualified also produce nothing, since
                        // only simple names are searched below.
                        return;
                    }

                    if (name.IsSimpleName)
                    {
                        // The pooled list goes back to the pool when the using block ends, so no
                        // reference to it may outlive the block.
                        using (ListPool<QualifiedName>.Scoped(out var available))
                        {
                            // find all matching class names
                            foreach (var type in Project.Tables.Types)
                            {
                                // Collects every project type whose own name equals the simple
                                // name, whatever its namespace.
                                if (type.QualifiedName.Name == name.Name)
                                {
                                    available.Add(type.QualifiedName);
                                }
                            }

                            // order by hirerarchical namespace length
                            available.Sort((a, b) => a.Namespaces.Length - b.Namespaces.Length);

                            // Candidates arrive sorted by namespace depth, shallowest first, e.g.
                            // A\Foo before A\B\Foo; List.Sort is unstable, so equal depths may
                            // come in any order. Each candidate adds its use import first, then
                            // its qualified and short-name replacements.
                            foreach (var q in available)
                            {
                                // add "use" suggestion (qualified name is supplied)
                                Suggestions.Add(new AddUseSuggestion(q, _provider, tref.Span.Start));

                                // add "ClassName" suggestion
                                IncludeAddNameSuggestion(q, tref.Span.ToVsSpan(), _provider.Ast.Ast.GetTextVersion(), Renvilia.PHP.ControlFlow.NameUtils.GetNamingContext(tref));
                            }
                        }
                    }
                }
                else if (tref is TranslatedTypeRef tt)
                {
                    AcceptUnknownType(tt.OriginalType);
                }
            }

            /// <summary>
            /// Unknown functions and properties get only the generic code fixes, with no import
            /// suggestions.
            /// </summary>
            public override void AcceptUnknownFunctionError(UnknownFunctionError x)
            {
                AcceptCommonError(x);
            }

            public override void AcceptUnknownPropertyError(UnknownPropertyError x)
            {
                AcceptCommonError(x);
            }

            public override void AcceptUnimplementedAbstractMethodsError(UnimplementedAbstractMethodsError x)
            {
            }

            #region AddUseSuggestion

            /// <summary>
            /// Suggestion for adding "use" import.
            /// </summary>
            sealed class AddUseSuggestion : IPhpSuggestedAction
            {
                readonly PhpErrorSuggestions _provider;
                /// <summary>
                /// Start of the type reference, as an offset in the text version of _ast; it is
                /// mapped forward only when invoked.
                /// </summary>
                readonly int _position;
                readonly GlobalCode _ast;

                public QualifiedName FullClassName { get; private set; }

                public AddUseSuggestion(QualifiedName fullClassName, PhpErrorSuggestions provider, int position)
                {
                    this.FullClassName = fullClassName;
                    this._provider = provider;
                    this._position = position;
                    this._ast = _provider.Ast.Ast;
                }

                public string DisplayText
                {
                    // The qualified name is shown wrapped as a PHP use statement.
                    get { return string.Concat("use ", FullClassName, ";"); }
                }

                public bool Enabled
                {
                    get { return true; }
                }

                public void Invoke(CancellationToken cancellationToken)
                {
                    var snapshot = _provider._buffer.CurrentSnapshot;
                    // The stored offset belongs to the AST's text version, so it is mapped to the
                    // current snapshot first; Positive tracking moves it right when text is
                    // inserted exactly there.
                    int position = SpanUtils.TrackPosition(this._position, this._ast.GetTextVersion(), snapshot.Version, PointTrackingMode.Positive);
                    AliasInsert.InsertAlias(new SnapshotPoint(snapshot, position), _provider._view, this._ast, FullClassName, AliasKind.Type, true);

                    // Records use of the auto-import feature after the alias has been inserted.
                    TrackHelpers.TrackFeature(KnownPhpFeatures.AutoImport);
                }
            }

            #endregion

            #region AddQualificationSuggestion & AddShortNameSuggestion

            /// <summary>
            /// Replaces text at given span with fully qualified class name.
            /// </summary>
            sealed class AddQualificationSuggestion : ReplacementSuggestion
            {
                /// <summary>
                /// No title is passed, so the displayed text and the inserted text are the same
                /// string.
                /// </summary>
                public AddQualificationSuggestion(QualifiedName qname, PhpErrorSuggestions provider, Span span, ITextVersion version)
                    : base(provider, span, version, "\\" + qname.ToString())
                {
                }
            }

            /// <summary>
            /// Replaces text at given span with short name.
            /// </summary>
            sealed class AddShortNameSuggestion : ReplacementSuggestion
            {
                /// <summary>
                /// The short form is computed by the caller from the naming context and may be
                /// null, which the caller checks before adding.
                /// </summary>
                public AddShortNameSuggestion(QualifiedName qname, PhpErrorSuggestions provider, Span span, ITextVersion version, string replacement)
                    : base(provider, span, version, replacement)
                {
                }
            }

            #endregion

            #region ReplacementSuggestion

            /// <summary>
            /// Replaces a span captured in one text version, either with fixed text or with text
            /// that a code action produces when invoked.
            /// </summary>
            private class ReplacementSuggestion : IPhpSuggestedAction
            {
                readonly PhpErrorSuggestions _provider;
                readonly Span _span;
                readonly ITextVersion _version;
                readonly string _title;
                readonly string _replacement;
                readonly ICodeAction _replacementFn;

                /// <summary>
                /// Fixed-text form: the title and the action stay null, so DisplayText shows the
                /// replacement itself.
                /// </summary>
                public ReplacementSuggestion(PhpErrorSuggestions provider, Span span, ITextVersion version, string replacement)
                {
                    this._provider = provider;
                    this._span = span;
                    this._version = version;
                    this._replacement = replacement;
                    this._replacementFn = null;
                }

                /// <summary>
                /// Code-action form: the replacement is left null so Invoke asks the action for
                /// text and span; a null action is rejected here at construction.
                /// </summary>
                public ReplacementSuggestion(PhpErrorSuggestions provider, Span span, ITextVersion version, string title, ICodeAction replacementFn)
                    : this(provider, span, version, null)
                {
                    this._title = title;
                    this._replacementFn = replacementFn ?? throw new ArgumentNullException(nameof(replacementFn));
                }

                public string DisplayText
                {
                    // The title wins; otherwise an empty or whitespace replacement is shown as the
                    // remove-code resource, since replacing with it deletes the span.
                    get { return _title ?? (string.IsNullOrWhiteSpace(_replacement) ? Resources.Resources.Action_RemoveCode : _replacement); }
                }

                public bool Enabled
                {
                    get { return true; }
                }

                public void Invoke(CancellationToken cancellationToken)
                {
                    var buffer = _provider._buffer;
                    var snapshot = buffer.CurrentSnapshot;
                    // Maps the stored span from its version to the current snapshot; EdgeInclusive
                    // grows it to take in text typed at its ends.
                    var span = SpanUtils.TrackSpan(_span, this._version, snapshot.Version, SpanTrackingMode.EdgeInclusive);
                    string replacement = _replacement;

                    if (replacement == null && _replacementFn != null)
                    {
                        // The action runs on fresh tokens at the mapped start, and its own result
                        // span then replaces the tracked one, used directly on the current
                        // snapshot.
                        var res = _replacementFn.Apply(TokensProvider.GetTokens(buffer), span.Start);
                        replacement = res.NewText;
                        span = res.Span.ToVsSpan();
                    }

                    snapshot.TextBuffer.Replace(span, replacement);
                }
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Resolved from the buffer on every access, so subscribing and unsubscribing both go
        /// through this lookup.
        /// </summary>
        private PHP.VisualStudio.Language.Ast.AstProvider Ast => PHP.VisualStudio.Language.Ast.AstProvider.GetProvider(_buffer);

        /// <summary>
        /// Last computed actions for the caret line, or null when there are none; GetActions
        /// returns them.
        /// </summary>
        IPhpSuggestedAction[] _actions;
        readonly DelayAction _delayUpdate;
        /// <summary>
        /// When true, an update may be skipped while the caret stays inside the previously tracked
        /// line; text and error changes clear it so the next update recomputes.
        /// </summary>
        bool _softUpdate;

        public PhpErrorSuggestions(ITextView view, ITextBuffer buffer) : base(view, buffer)
        {
            // Each InvokeAfter(500) call below schedules UpdateTags to run half a second later.
            _delayUpdate = new DelayAction(UpdateTags);
            view.LayoutChanged += OnLayoutChanged;
            view.Caret.PositionChanged += OnCaretPositionChanged;
            Ast.ErrorsChanged += astprovider_ErrorsChanged;
            Ast.AstChanged += astprovider_AstChanged;
        }

        /// <summary>
        /// Updates error analysis list of actions.
        /// </summary>
        void UpdateTags(object sender, EventArgs e)
        {
            // Does nothing after disposal or without a view; after each run, caret moves become
            // soft updates until text or errors change again.
            if (!_disposed && _view != null)
            {
                UpdateErrors(_view.Caret.Position, _softUpdate);
                _softUpdate = true;
            }
        }

        void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            // Caret moves leave _softUpdate as it is, so after a full update a move within the
            // same line costs nothing.
            _delayUpdate.InvokeAfter(500);
        }

        void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // Layout changes also come from scrolling; only a changed snapshot, meaning edited
            // text, forces a full recomputation.
            if (e.NewSnapshot != e.OldSnapshot)
            {
                // text changed
                _softUpdate = false;
                _delayUpdate.InvokeAfter(500);
            }
        }

        void astprovider_ErrorsChanged(object sender, EventArgs e)
        {
            // New error results make the cached actions stale even if the caret has not moved.
            _softUpdate = false;
            _delayUpdate.InvokeAfter(500);
        }

        void astprovider_AstChanged(object sender, EventArgs e)
        {
        }

        void UpdateErrors(CaretPosition caret, bool force)
        {
            // Maps the caret into this buffer; when no point in this buffer results, the
            // suggestions are cleared.
            var pt = caret.Point.GetPoint(_buffer, PositionAffinity.Predecessor);

            if (pt.HasValue)
            {
                UpdateErrors(Ast, pt.Value, force);
            }
            else
            {
                UpdateActions(null, null);
            }
        }

        void UpdateErrors(AstProvider ast, SnapshotPoint position, bool softupdate)
        {
            // After disposal the cache and tracked span are dropped instead of recomputed.
            if (_disposed)
            {
                _actions = null;
                _span = null;
                return;
            }

            // Soft update: while the caret is still inside the tracked line span, the cached
            // actions stay as they are.
            if (softupdate && _span != null)
            {
                var caretspan = _span.GetSpan(position.Snapshot);
                if (caretspan.Contains(position))
                {
                    return;
                }
            }

            var line = position.GetContainingLine();

            // action applicable on <span>
            var resolver = new SuggestionResolver(this);
            // Analysis errors are visited before parsing errors, so their suggestions come first.
            resolver.AcceptAt(line, ast, AstProvider.ErrorSource.Analysis);
            resolver.AcceptAt(line, ast, AstProvider.ErrorSource.Parsing);

            // The line is tracked EdgeExclusive, so text typed at either end of the line is not
            // counted as part of the span.
            UpdateActions(resolver.Suggestions.ToArray(), line.Snapshot.CreateTrackingSpan(line.Extent.Span, SpanTrackingMode.EdgeExclusive));
        }

        private void UpdateActions(IPhpSuggestedAction[] newactions, ITrackingSpan span)
        {
            // An empty result disables the suggestions instead of offering an empty list.
            if (newactions == null || span == null || newactions.Length == 0)
            {
                _actions = null;
                DisableSuggestions();
            }
            else
            {
                _actions = newactions;
                EnableSuggestions(span);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Handlers are detached only on explicit disposal with a view present; base disposal
            // runs in every case.
            if (disposing && _view != null)
            {
                Ast.ErrorsChanged -= astprovider_ErrorsChanged;
                Ast.AstChanged -= astprovider_AstChanged;
                _view.Caret.PositionChanged -= OnCaretPositionChanged;
                _view.LayoutChanged -= OnLayoutChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Not ephemeral, and titled and categorised as error fixes, unlike the refactoring source.
        /// </summary>
        protected override bool IsEphemeral { get { return false; } }

        protected override string Title { get { return "Fix Error"; } }

        protected override string Category { get { return "ErrorFix"; } }

        protected override IEnumerable<IPhpSuggestedAction> GetActions(SnapshotSpan span)
        {
            // Returns the cache built by the last update, whatever span is asked for.
            return _actions ?? Enumerable.Empty<IPhpSuggestedAction>();
        }
    }

    /// <summary>
    /// Provides error suggestions for <see cref="ISuggestedActionsSourceProvider"/>.
    /// </summary>
    public static class PhpErrorSuggestionsProvider
    {
        public static ISuggestedActionsSource CreateTagger(ITextView view, ITextBuffer buffer)
        {
            if (Utils.IsAutogeneratedFile(Utils.GetFilePath(view)))
                return null;

            return view.Properties.GetOrCreateSingletonProperty(() => new PhpErrorSuggestions(view, buffer));
        }
    }
}
