/*
 * Collects the code actions offered for one document and selection, filters them against the kinds
 * the client requested, and produces the final list. The constructor resolves the project, code
 * conventions, format settings, and the selection and whole-line spans. The Add overloads then
 * decide each action's preference and kind, reject actions that are not allowed, and store the
 * rest in a concurrent bag, which accepts adds from several threads at once. GetCodeActions runs
 * last: it sorts the actions, merges duplicates and applies licensing, and for fix-all requests it
 * decides which actions become source.fixAll.
 */
using System.Collections.Concurrent;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LanguageServer.Commands;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Resources;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.LSP.Utils;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.LanguageServer.Utils;
using Renvilia.Utils.EditorConfig;
using NodesStringExtension = PHP.VisualStudio.Language.Nodes.StringExtension;

namespace Renvilia.PHP.LanguageServer.CodeActions
{
    using Protocol = global::Renvilia.LanguageServer.Protocol;

    internal partial class CodeActionsBag: IDisposable
    {
        private readonly ConcurrentBag<CodeAction> _actions = new();
        /// <summary>
        /// Kinds requested by the client. Null or empty means every kind is allowed (see
        /// IsAllowedKind); otherwise each entry is matched by prefix against an action's kind.
        /// </summary>
        private readonly string[]? _only;

        public IWorkspaceHost Host { get; }
        IServiceProvider Services => Host.Services;
        public WorkspaceProject Project { get; }
        public IFileInfo? File { get; }
        public ClientUri Uri { get; }
        public ServerOptions Options => Host.Options;
        public IFormatSettings FormatSettings { get; }
        public IConventionContext Conventions { get; }
        /// <summary>
        /// Covers whole lines from the selection's first line to its last, in source-document
        /// offsets; it is Span.Invalid when the file has no text document.
        /// </summary>
        readonly Span _lineSpan;
        readonly Span _selectionSpan;
        readonly CancellationToken _cancellation;

        /// <summary>
        /// Throws once the request that collects the actions is cancelled.
        /// </summary>
        public void ThrowIfCancellationRequested() => _cancellation.ThrowIfCancellationRequested();
        public PhpLanguageServer LanguageServer => (PhpLanguageServer)Services.GetServiceOrThrow<ILanguageServer>();

        /// <summary>
        /// Is requesting source.fixAll (or a more specific kind under it)?
        /// </summary>
        public bool IsRequestingFixAll() => IsRequestingKind("source.fixAll");

        /// <summary>
        /// True only when every non-empty requested kind is one of the three import kinds; any
        /// other kind returns false at once, and a null filter returns false.
        /// </summary>
        public bool IsRequestingOrganizeImportsOnly()
        {
            var requestedKinds = this._only;
            if (requestedKinds != null)
            {
                bool onlyImportKinds = true;
                for (int i = 0; i < requestedKinds.Length; i++)
                {
                    string requestedKind = requestedKinds[i];
                    if (!string.IsNullOrEmpty(requestedKind))
                    {
                        if (string.Equals(requestedKind, Protocol.CodeActionKind.OrganizeImports, StringComparison.Ordinal) || string.Equals(requestedKind, "source.sortImports", StringComparison.Ordinal) || string.Equals(requestedKind, "source.sortAndRemoveImports", StringComparison.Ordinal))
                        {
                            onlyImportKinds = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                return onlyImportKinds;
            }
            return false;
        }
        /// <summary>
        /// The checks run in a fixed order and a later match overwrites actionKind, so requesting
        /// both organizeImports and source.sortAndRemoveImports yields the latter kind with both
        /// flags true. When no import kind is requested the result is false and actionKind keeps
        /// its default.
        /// </summary>
        public bool IsRequestingOrganizeImports(out bool sortImports, out bool removeImports, out string actionKind)
        {
            sortImports = removeImports = false;
            actionKind = "refactor.inline";
            if (this.IsRequestingKind(Protocol.CodeActionKind.OrganizeImports))
            {
                actionKind = Protocol.CodeActionKind.OrganizeImports;
                sortImports = true;
            }
            if (this.IsRequestingKind("source.sortImports"))
            {
                actionKind = "source.sortImports";
                sortImports = true;
            }
            if (this.IsRequestingKind("source.sortAndRemoveImports"))
            {
                actionKind = "source.sortAndRemoveImports";
                sortImports = true;
                removeImports = true;
            }
            return sortImports || removeImports;
        }

        public CodeActionsBag(IWorkspaceHost host, IFileInfo? file, string[]? only, Protocol.Range selection, CancellationToken cancellation = default)
        {
            _cancellation = cancellation;
            Host = host;
            File = file ?? throw new InvalidOperationException($"Document {Uri} was not processed yet.");
            Uri = file.FileName;   //get it from workspace project file
            Project = (WorkspaceProject)file.Project;
            Conventions = Project.GetCodeConventions(file.Ast.ContainingSourceUnit);
            FormatSettings = host.Options.GetFormatSettings(null, file);
            PhpTextDocument? textDocument = file.GetTextDocument();
            _only = only;
            // The selection is converted to offsets in the source snapshot; without a text
            // document both spans stay invalid and the two Get…SpanForContentSnapshot methods
            // return Span.Invalid.
            _selectionSpan = textDocument != null ? selection.ToSpan(textDocument.SourceSnapshot) : Span.Invalid;

            //  make the span from start of a line, to infinity,
            //  since that's what LightBulb is interested in
            Protocol.Range lineRange = new Protocol.Range(new Position(selection.Start.Line, 0), new Position(selection.End.Line, int.MaxValue));
            _lineSpan = textDocument != null ? lineRange.ToSpan(textDocument.SourceSnapshot) : Span.Invalid;
        }
        public void Dispose()
        {
        }
        /// <summary>
        /// Maps the stored source-document span into the given projection, or into the file's
        /// source unit by default, so callers working on projected content get matching offsets.
        /// </summary>
        public Span GetLineSpanForContentSnapshot(ITextProjection? textProjection = null)
            => _lineSpan.IsValid ? (textProjection ?? File.GetSourceUnit()).MapFromSourceDocument(_lineSpan) : Span.Invalid;
        public Span GetSelectionSpanForContentSnapshot(ITextProjection? textProjection = null)
            => _selectionSpan.IsValid ? (textProjection ?? File.GetSourceUnit()).MapFromSourceDocument(_selectionSpan) : Span.Invalid;

        public void AddRange(IEnumerable<CodeAction> actions)
        {
            foreach (var action in actions)
            {
                Add(action);
            }
        }

        public CodeAction Add(CodeAction action)
        {
            Add(action, null, default);
            return action;
        }

        /// <summary>
        /// Returns false when the action is rejected, either because its convention is configured
        /// with severity None or because its kind is not requested. Otherwise the action, tagged
        /// with the diagnostic and text mapping, goes into the bag.
        /// </summary>
        public bool Add(CodeAction action, CommonError? commonError, TextMapping textMapping)
        {
            // A convention named by the action itself takes precedence: a recommended severity
            // marks the action preferred, and a severity that parses to None drops it even if it
            // was already preferred.
            if (action.Info.ConventionName is not null && Conventions.TryGetConvention(action.Info.ConventionName, out var severity))
            {
                if (!action.IsPreferred && FormatSettingExtensions2.IsCodeActionRecommended(severity))
                {
                    action.IsPreferred = true;
                }
                else if (ConventionUtils.ParseSeverity(severity, ErrorSeverity.Message) == ErrorSeverity.None)//avoid to show a quickfix suggestion and action that relates to it
                {
                    return false;
                }
            }
            else
            {
                // Without such a convention, preference comes first from the format settings,
                // keyed by the action id (or by the error's convention name when the id is null),
                // and then from the severity of the error's own convention.
                if (!action.IsPreferred && FormatSettings.IsRecommendedCodeAction(action.Info.Id ?? commonError?.ConventionName))
                {
                    action.IsPreferred = true;
                }
                else if (!action.IsPreferred && commonError != null && Conventions.TryGetConvention(commonError.ConventionName, out severity) && FormatSettingExtensions2.IsCodeActionRecommended(severity))
                {
                    action.IsPreferred = true;
                }
            }

            if (action.kind == null)
            {
                // Only a null kind is filled in, so a kind the caller set, including the empty
                // kind, is kept.
                action.kind = commonError != null && !action.Info.IsUnsafe ? Protocol.CodeActionKind.QuickFix : Protocol.CodeActionKind.From(action.Info.Type); //all codeActions from quickFixes and safe to fix all must be with quickFix type
            }

            // Filtering happens after the kind is resolved, so defaulted kinds are also checked
            // against the request.
            if (!IsAllowedKind(action.kind))
            {
                return false;
            }

            _actions.Add(action.WithDiagnostic(commonError, textMapping));
            return true;
        }

        /// <summary>
        /// Builds a text-edit action from errorFixCodeAction: it is applied to the file's token
        /// buffer at the start of its applicable span, and the changed span is mapped back to
        /// source coordinates.
        /// </summary>
        public bool Add(CommonError commonError, IErrorFixCodeAction errorFixCodeAction, TextMapping textMapping)
        {
            TextReplacement textReplacement;
            Protocol.Range editedRange;
            try
            {
                var tokensBuffer = File!.GetTokensBuffer();
                textReplacement = errorFixCodeAction.Apply(tokensBuffer, errorFixCodeAction.AppliableSpan.Start);
                editedRange = textMapping.MapToSourceRange(textReplacement.Span);
            }
            catch (Exception ex)
            {
                // Any exception while applying or mapping is reported as telemetry with the action
                // title, and no action is added.
                Host.MessageWriter.WriteTelemetry(TelemetryParams.Exception(ex, errorFixCodeAction.Title));
                return false;
            }
            // A default range means the edit could not be mapped into the source document, so no
            // action is produced.
            if (editedRange.IsDefault)
            {
                return false;
            }

            // The action title is kept unless it merely repeats the inserted text. The fallback
            // below then uses the new text, or the Remove resource when the replacement is blank,
            // as in a deletion.
            var title = !string.IsNullOrEmpty(errorFixCodeAction.Title) && errorFixCodeAction.Title != textReplacement.NewText
                    ? errorFixCodeAction.Title
                    : null;
            // The action is preferred only when the error carries a suggestion and either is a
            // simplifiable name or has an error code the format settings recommend.
            bool preferred = commonError.Suggestion is not null && (commonError.ErrorInfo == Err.NameCanBeSimplified || FormatSettings.IsRecommendedCodeAction(commonError.ErrorInfo.ErrorCode));

            title ??= string.IsNullOrWhiteSpace(textReplacement.NewText) ? Resources.Resources.RemoveCodeAction : textReplacement.NewText;

            // During a fix-all request, preferred actions are tagged source.fixAll here; because
            // the kind is then non-null, the general Add keeps it.
            var action = new CodeAction(title, Uri.Uri, new TextEdit(editedRange, textReplacement.NewText))
            {
                kind = (preferred && IsRequestingFixAll()) ? "source.fixAll" : Protocol.CodeActionKind.From(errorFixCodeAction.Info.Type),
                IsPreferred = preferred,
            };
            return Add(action, commonError, textMapping);
        }

        /// <summary>
        /// Adds a client command that hides diagnostics with this code. It returns null when the
        /// client lacks the capability, for import-only or fix-all requests, or when the filter
        /// excludes the empty kind.
        /// </summary>
        public CodeAction? AddDoNotShowDiagnostic(string? alias, string code)
        {
            if (!CustomClientCapabilities.Has(LanguageServer, CustomClientCapabilities.hideDiagnostic) || IsRequestingOrganizeImportsOnly() || IsRequestingFixAll() || !IsAllowedKind(""))
            {
                return null;
            }
            // The empty kind passes IsRequestingKind only against an empty requested entry, and
            // IsFree exempts the action from the premium handling in GetCodeActions.
            return Add(new CodeAction(new Command($"Do not show: {NodesStringExtension.AdjustIdentifier(null, alias, NodesStringExtension.NamingConvention.PascalCase)} ({code})", "phptools.hideDiagnostic", code))
            {
                SortKey = 100,
                kind = "",
                IsFree = true,
            });
        }

        /// <summary>
        /// Returns the command action only when the general Add accepted it.
        /// </summary>
        public CodeAction? AddStubAction(string stub, CommonError commonError, TextMapping textMapping)
        {
            if (!CustomClientCapabilities.Has(LanguageServer, CustomClientCapabilities.stubsAdd))
            {
                return null;
            }

            // Empty, default and standard stub names are all replaced by the wildcard *.
            if (string.IsNullOrEmpty(stub) || stub == "default" || stub == "standard")
            {
                stub = "*";
            }
            var stubAction = new CodeAction(new Command("Add \"" + stub + "\" to \"php.stubs\" setting.", "phptools.stubs.add", stub));

            return Add(stubAction, commonError, textMapping) ? (CodeAction?)stubAction : null;
        }

        public IList<CodeAction> GetCodeActions()
        {
            if (this._actions.Count == 0)
            {
                return Array.Empty<CodeAction>();
            }

            // Cancellation is checked only once there is something to sort.
            ThrowIfCancellationRequested();

            var comparer = CodeActionComparer.Instance;
            var sortedList = new List<CodeAction>(this._actions);
            // Sorting places actions the comparer considers equal next to each other, which the
            // backward merge below relies on.
            sortedList.Sort(comparer);
            var suppressRest = Options.SuppressPremium;

            // Walking backward keeps RemoveAt from shifting elements not yet visited. Each
            // duplicate is folded into its predecessor, which is then compared with the element
            // before it.
            for (int i = sortedList.Count - 1; i >= 0; --i)
            {
                var @this = sortedList[i];
                if (i > 0 && comparer.Equals(sortedList[i - 1], @this))
                {
                    // merge same code actions of the same diagnostic
                    sortedList[i - 1].TryMerge(@this);
                    sortedList.RemoveAt(i);
                }
                else if (!Product.IsActive(VsCodeFeatures.CodeActions) && !@this.IsFree)
                {
                    // replace with activate code action
                    if (!suppressRest)
                    {
                        // Without an active license, non-free actions keep their place but receive
                        // an activation command, or a message command when the client cannot open
                        // the activation window. With SuppressPremium they are removed instead.
                        VsCodeFeatures.UnlicensedCodeAction(@this, CustomClientCapabilities.Has(this.LanguageServer, CustomClientCapabilities.activatewindow)
                                ? new Command("PREMIUM", "phptools.activatewindow") : ShowMessageCommand.CreateCommand(Resources.Resources.PremiumCodeActionMessage));
                    }
                    else
                    {
                        sortedList.RemoveAt(i);
                    }
                }
            }

            if (this.IsRequestingFixAll())
            {
                // Groups preferred actions under each diagnostic they resolve; actions that are
                // not preferred take no part.
                var map = new Dictionary<Protocol.Diagnostic, List<CodeAction>>();
                foreach (var action in sortedList) //maps each diagnostic with each action that resolves but with different TextEdit (otherwise the action is merged and kept as one)
                {
                    for (int i = 0; i < action.diagnostics.Length; i++)
                    {
                        if (action.IsPreferred)
                        {
                            Protocol.Diagnostic diagnostic = action.diagnostics[i];
                            if (map.TryGetValue(diagnostic, out var list))
                                list.Add(action);
                            else
                                map[diagnostic] = [action];
                        }
                    }
                }

                if (map.Count > 0)//some actions resolve the same diagnostic error
                {
                    foreach (var tuple in map)
                    {
                        var list = tuple.Value;
                        if (list.Count > 1)
                        {
                            // When several preferred actions resolve one diagnostic, actions whose
                            // ids start with FQN or Import are settled by the auto-import option.
                            // For example, with AutoImport not set to FQN, an Import… action keeps
                            // IsPreferred and an FQN… action loses it.
                            var fqn = Options.AutoImport == AutoImportOption.FQN;//prefer useImports
                            for (int i = 0; i < list.Count; i++)
                            {
                                var action = list[i];
                                bool aFqn = action.Info.Id?.StartsWith("FQN", StringComparison.Ordinal) ?? false;
                                bool aImport = action.Info.Id?.StartsWith("Import", StringComparison.Ordinal) ?? false;

                                if (aFqn || aImport)
                                {
                                    action.IsPreferred = fqn == aFqn;//prefer to use import statement(default value), but if fqn setting then make code action "MakeFQN" as preferred instead of "MakeImport"
                                }
                            }
                        }
                    }
                }

                // Every action still preferred at this point becomes source.fixAll, overriding any
                // kind set earlier.
                foreach (var action in sortedList)
                {
                    if (action.IsPreferred)
                    {
                        action.kind = "source.fixAll";
                    }
                }
            }
            return sortedList;
        }
        /// <summary>
        /// For example, with _only = ["source.fixAll.php"] the kinds source.fixAll and source are
        /// allowed, but quickfix is not.
        /// </summary>
        public bool IsAllowedKind(string? kind)
        {
            return this._only == null || this._only.Length == 0 || IsRequestingKind(kind);
        }
        /// <summary>
        /// Matches when a non-null requested entry starts with kind, compared ordinally. An empty
        /// kind matches only an empty entry, and a null kind or null filter never matches.
        /// </summary>
        public bool IsRequestingKind(string? kind)
        {
            var requestedKinds = this._only;
            if (requestedKinds != null && kind != null)
            {
                for (int i = 0; i < requestedKinds.Length; i++)
                {
                    string requestedKind = requestedKinds[i];
                    if (requestedKind != null)
                    {
                        if (kind.Length == 0 && requestedKind.Length == 0)
                        {
                            return true;
                        }
                        if (kind.Length != 0 && requestedKind.StartsWith(kind, StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
