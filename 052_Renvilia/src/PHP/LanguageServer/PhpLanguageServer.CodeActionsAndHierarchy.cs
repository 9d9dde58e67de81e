using System.Collections.Concurrent;
using System.Text.Json;
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Utils;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.ControlFlow.Analysis.Tables;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.Formatter;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.LanguageServer.CodeActions;
using Renvilia.PHP.LanguageServer.Commands;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.Project;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.Protocol.Renvilia;
using Renvilia.PHP.LSP.Services;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.LSP.Threading;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace Renvilia.PHP.LanguageServer
{
    using LSP = global::Renvilia.LanguageServer.Protocol;

    /// <summary>
    /// Implements LSP server.
    /// </summary>
    public partial class PhpLanguageServer : CommonLanguageServer, ITextDocumentFactory, IWorker, IDisposable, IWorkspaceHost, IMessageWriterProvider, IPHPDocSetting, IServiceProvider
    {
        /// <summary>
        /// Runs base initialization and then sends dynamic registrations: a file watcher covering
        /// every path with all change kinds, and, for clients other than ClientIDE.VSCode, a
        /// configuration watcher.
        /// </summary>
        protected override void OnInitialized(CancellationToken cancellation)
        {
            base.OnInitialized(cancellation);

            // register file watcher
            MessageWriter.Registration(
                "file-watcher-1",
                "workspace/didChangeWatchedFiles",
                new LSP.DidChangeWatchedFilesRegistrationOptions() { Watchers = new[] { new LSP.FileSystemWatcherPattern() { GlobPattern = "**", Kind = LSP.WatchKind.All } } },
                RpcContext.Writer.RegistrationParamsDidChangeWatchedFilesRegistrationOptions);

            // register configuration watcher if the client doesn't support sending configuration notifications
            if (_options.ClientIde != ClientIDE.VSCode)
            {
                // The configuration registration carries null options, so it is written with the
                // plain object serializer instead of a typed options serializer.
                MessageWriter.Registration(
                    "config-watcher-1",
                    "workspace/didChangeConfiguration",
                    null,
                    RpcContext.Writer.RegistrationParamsObject);
            }
        }

        /// <summary>
        /// The empty override means a settings change has no immediate effect here; handlers read
        /// settings when they run, as HandleTypeFormatting does through GetFormatSettings.
        /// </summary>
        protected override void OnDidChangeConfiguration()
        {
            // NOTE: do not send warnings (use SendErrors?) or perform background analysis here.
            // Let the references/definitions/etc analysis do what they want. we evaluate lazily.
        }

        protected override bool ProcessRequest(RpcRequest req)
        {
            // Unhandled messages are logged, and a request (one with an id) is answered with
            // MethodNotFound so the client does not wait for it; returning true always marks the
            // message as consumed.
            if (base.ProcessRequest(req) != true)
            {
                // unprocessable:
                MessageWriter.WriteMessage($"Request '{req.Method}' was not handled.", MessageType.Log);

                // Notifications carry no id, which shows up as an Undefined or Null JSON kind, and
                // JSON-RPC forbids replying to them, so only real requests get the MethodNotFound
                // error.
                if (req.Id.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
                {
                    MessageWriter.WriteErrorResponse(req.Id, LSP.ErrorCodes.MethodNotFound, $"Method '{req.Method}' not found.");
                }
            }

            return true;
        }

        /// <summary>
        /// Each poll pushes pending diagnostics for the main project with the arguments 16 and
        /// true, does the same for the temporary project when one exists, and then handles at most
        /// one queued request, so diagnostics and request handling take turns.
        /// </summary>
        ValueTask PollAsync()
        {
            this.SendErrors(_project, 16, true);

            if (HasTempProject(out var temp_project))
            {
                this.SendErrors(temp_project, 16, true);
            }

            // process next request
            if (RequestReader.TryGetRequest(out var req))
            {
                ProcessRequest(req);
            }

            // All of the work above runs synchronously, so an already completed task is returned.
            return ValueTask.CompletedTask;
        }

        // ERRORS
        /// <summary>
        /// The request is sent from the client to the server to ask for requesting diagnostics for all files in the workspace.
        /// </summary>
        [RpcMethod("workspace/diagnostics/refresh")]
        void OnSendDiagnostics(CancellationToken cancellation = default)
        {
            // send all diagnostics that are invalidated (with all options so we spent a bit more time)
            // this will be run in separate thread (queue)
            _project.Errors.AllDirty();
            // AllDirty comes first so that this send covers every file in the project; passing
            // int.MaxValue and false replaces the 16 and true used by the poll loop.
            this.SendErrors(_project, int.MaxValue, false);

            // send from "owned" projects (VendorProjects)
            foreach (var xproject in _external_projects)
            {
                // External projects are marked dirty and sent the same way, one project at a time,
                // after the main project.
                xproject.Value.Errors.AllDirty();
                this.SendErrors(xproject.Value, int.MaxValue, false);
            }
        }

        [RpcMethod("workspace/executeCommand")]
        object ExecuteCommand(ExecuteCommandParams arg, CancellationToken cancellation)
        {
            // An unknown command name yields a null result rather than an error response.
            if (HasCommand(arg.command, out var cmd))
            {
                return cmd.InvokeObj(this, arg.arguments);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Decides whether the character just typed should trigger formatting: `;` and `}` always
        /// do, and `:` does only when a `case` or `default` token comes before it, within five
        /// tokens, with no `;` or `}` in between. For `case 1:` the token one back is `1` and the
        /// token two back is T_CASE, so the result is true; for `$a ? $b : $c;` the backward scan
        /// meets no label and gives false.
        /// </summary>
        static bool IsOnTypeFormat(TokensBuffer buffer, int positionOffset)
        {
            int tokenIndex = buffer.FindTokenAt(positionOffset);

            switch (buffer[tokenIndex].Token)
            {
                case Tokens.T_COLON: // :
                    // At most five preceding tokens are inspected, counting back from the one just
                    // before the colon.
                    for (int i = 1; i < 6; i++)
                    {
                        switch (buffer[tokenIndex - i].Token)
                        {
                            case Tokens.T_CASE:
                            case Tokens.T_DEFAULT:
                                // Stop looking at previous tokens.
                                // ; : previous statement
                                // } : previous block

                                return true;

                            case Tokens.T_SEMI:
                            case Tokens.T_RBRACE:
                                // non-switch-case:
                                return false;
                        }
                    }
                    // Five tokens with neither a label nor a statement end lead to the final
                    // false, so a colon in a ternary or a named argument does not trigger
                    // formatting.
                    break;

                case Tokens.T_SEMI: // ;
                case Tokens.T_RBRACE: // }
                    return true;
            }

            return false;
        }

        [RpcMethod("textDocument/onTypeFormatting")]
        IList<LSP.TextEdit> HandleTypeFormatting(LSP.DocumentOnTypeFormattingParams onTypeParams, CancellationToken cancellation)
        {
            // Latest is requested rather than LatestValid because the check below rejects an
            // incomplete AST anyway.
            var node = GetNode(onTypeParams.textDocument, AstVersionContract.Latest, "textDocument/onTypeFormatting");

            if (node.TryGetTokensBuffer(out var sourceUnit, out var document, out var tokensBuffer) &&
                sourceUnit.Code is { HasIncompleteAst: false } &&
                document.IsIdentity() &&
                _options.CodeStyle != default)
            {
                // The client reports the cursor, which sits after the typed character, so one
                // column is subtracted to land on that character; typing `;` at zero-based column
                // 10 gives Character 11, which becomes offset column 10, the `;` token itself.
                var positionOffset = SpanUtils.GetPos(onTypeParams.position.Line, onTypeParams.position.Character - 1, document.Lines);

                // Check trigger
                if (!IsOnTypeFormat(tokensBuffer, positionOffset))
                {
                    return null;
                }

                // Find the formatting range to operate on.
                var formattingRange = new FormatOnTypeHelper(tokensBuffer, positionOffset).GetFormatRange();

                // An invalid range from FormatOnTypeHelper means no enclosing construct was found,
                // and the request returns null with no edits.
                if (formattingRange.IsValid)
                {
                    // Spans marked to be left unformatted are converted to ranges up front, so
                    // that edits touching them can be dropped after formatting.
                    var ignoreEdits = sourceUnit.GetFormatIgnoreSpans().CodeSpanToRangeArray(sourceUnit.TextMapping);
                    // The range is widened back to the start of its first line, so the formatter
                    // can also correct that line's leading indentation, not just the text after
                    // the range start.
                    var lineSpan = document.Lines.GetLineSpan(document.Lines.GetLineFromPosition(formattingRange.Start));

                    // NOTE: calling GetFormatSettings because WorkspaceProject.UpdateLanguageOptions is not called when user changes settings
                    var cfg = this._options.GetFormatSettings(onTypeParams.options, node);
                    // On-type formatting always runs with IndentHtmlByPhpBlocks turned off,
                    // whatever the user has configured.
                    cfg.SetSettingValue(KnownSettings.IndentHtmlByPhpBlocks, false);

                    // Any exception from the formatter falls through to the final return null, so
                    // the client gets no edits instead of an error response.
                    try
                    {
                        var edits = PhpFormatterService.ProcessFormatting(
                            cfg,
                            sourceUnit,
                            Span.FromBounds(lineSpan.Start, formattingRange.End),
                            sourceUnit.TextSnapshot,
                            document.CurrentSnapshotToken)
                            .ToTextEdits(sourceUnit.TextSnapshot);

                        return edits.IgnoreEditsRanges(ignoreEdits).ToList();
                    }
                    catch { /* ignore formatting errors */ }
                }
            }

            return null;
        }

        [RpcMethod("textDocument/codeAction")]
        async ValueTask<IList<LSP.CodeAction>> ProcessCodeActionAsync(LSP.CodeActionParams codeActionParams, CancellationToken cancellation)
        {
            // An explicit false disables code actions entirely; any other setting value continues
            // to the work below.
            if (_options.CodeActionsEnabled == false)
            {
                return null;
            }

            // Delay due to VSCode might send wrong code action requests when saving the document while typing (e.g. sorting Imports)
            await Task.Delay(250);

            if (cancellation.IsCancellationRequested)
            {
                return null;
            }

            // LatestValid is used here, so actions are computed against the newest usable AST even
            // while the current text does not parse.
            var node = GetNode(codeActionParams.textDocument, AstVersionContract.LatestValid, "textDocument/codeAction");
            if (node?.Project == null)
            {
                return null;
            }

            // The bag gathers every action for the request, filtered by the client's requested
            // kinds and range, and is disposed when the method returns, after GetCodeActions has
            // produced the list.
            using var actionsBag = new CodeActionsBag(this, node, codeActionParams.context.only, codeActionParams.range, cancellation);

            if (!VsCodeFeatures.CodeActions.IsActive())
            {
                // When the CodeActions feature is inactive, organize-imports-only and fix-all
                // requests return null, while ordinary requests still go on to compute actions.
                if (actionsBag.IsRequestingOrganizeImportsOnly() || actionsBag.IsRequestingFixAll())
                {
                    return null;
                }
            }

            if (actionsBag.Project.Errors.TryGetFileErrors(codeActionParams.textDocument.Uri, out var fileErrors))
            {
                var errorBuckets = fileErrors.Errors;

                // The file errors hold four buckets, read by index 0 to 3; each bucket keeps its
                // errors together with the source snapshot they were computed on.
                for (int bucketIndex = 0; bucketIndex < 4; ++bucketIndex)
                {
                    var bucket = errorBuckets[bucketIndex];

                    if (bucket.IsEmpty)
                    {
                        continue;
                    }

                    // The requested range is mapped onto the bucket's own snapshot as a line span,
                    // because the error spans are stored in that snapshot's coordinates.
                    var span = actionsBag.GetLineSpanForContentSnapshot(bucket.source);

                    // An invalid span means the range could not be mapped onto that snapshot, so
                    // the bucket's errors are not matched against it.
                    if (!span.IsValid)
                    {
                        continue;
                    }

                    foreach (var error in bucket.errors)
                    {
                        if (error.Span.IntersectsWith(span))
                        {
                            // Every error that intersects the mapped lines gets fixes resolved,
                            // using the bucket's text mapping to translate positions back.
                            CodeActionsResolver.ResolveErrorFixes(actionsBag, error, bucket.source.TextMapping);
                        }
                    }

                    // Cancellation is checked after each bucket, and it throws rather than
                    // returning null as the earlier check does.
                    cancellation.ThrowIfCancellationRequested();
                }
            }

            // AST inspection 
            CodeActionsResolver.ResolveAstActions(actionsBag);

            // Error fixes are added before the AST actions, and both end up in the same bag.
            return actionsBag.GetCodeActions();
        }


        /// <summary>
        /// Called when a code action returned from 'textDocument/codeAction' has to be resolved (how to change the code).
        /// </summary>
        [RpcMethod("codeAction/resolve")]
        async ValueTask<LSP.CodeAction> ResolveCodeActionAsync(LSP.CodeAction action, CancellationToken cancellation)
        {
            // Only actions whose data is a JSON object with a true "refactor.extract.interface"
            // property get their edit filled in, and every other action is returned unchanged;
            // GetBoolean throws if that property holds a non-boolean value.
            ArgumentNullException.ThrowIfNull(action);
            cancellation.ThrowIfCancellationRequested();

            if (action.data.ValueKind == JsonValueKind.Object &&
                action.data.TryGetProperty("refactor.extract.interface", out var item) &&
                item.GetBoolean())
            {
                var d = JsonSerializer.Deserialize(action.data, RpcContext.Reader.ExtractInterfaceData);
                ExtractInterfaceCodeAction.Resolve(action, d, this);
            }

            return action;
        }

        [RpcMethod("textDocument/codeLens")]
        async ValueTask<LSP.CodeLens[]> ProcessCodeLensRequestAsync(LSP.CodeLensParams codeLensParams, CancellationToken cancellation)
        {
            // Usage is recorded even when the provider is missing or disabled.
            _featureUsage |= FeatureUsageFlags.CodeLens;

            // A null provider counts as disabled and leads to a null result.
            if (_codeLensProvider?.IsEnabled ?? false)
            {
                // The delay followed by the cancellation check stops work for requests the client
                // has already cancelled.
                await Task.Delay(TimeSpan.FromMilliseconds(250));
                cancellation.ThrowIfCancellationRequested();

                var node = GetNode(codeLensParams.TextDocument, AstVersionContract.LatestValid, "textDocument/codeLens");
                if (node != null)
                {
                    return _codeLensProvider.CollectCodeLens(this, node, cancellation).ToArray();
                }
            }

            return null;
        }

        [RpcMethod("codeLens/resolve")]
        ValueTask<LSP.CodeLens> ProcessCodeLensResolveAsync(LSP.CodeLens codeLens, CancellationToken cancellation)
        {
            // Resolution is handed entirely to the provider, which receives the server and the
            // lens as it was sent.
            return _codeLensProvider.ResolveCodeLensAsync(this, codeLens, cancellation);
        }

        [RpcMethod("textDocument/inlayHint")]
        async ValueTask<LSP.InlayHint[]> ProcessInlayHintRequestAsync(LSP.InlayHintParams inlay, CancellationToken cancellation)
        {
            // Usage is recorded before the feature gate, so it counts even when hints are not
            // produced.
            _featureUsage |= FeatureUsageFlags.InlayHints;

            if (VsCodeFeatures.InlayHints.IsActive())
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500));
                cancellation.ThrowIfCancellationRequested();

                var node = GetNode(inlay.TextDocument, AstVersionContract.LatestValid, "textDocument/inlayHint");
                // Hints need both the token buffer and a source snapshot behind the unit's
                // projection; if either is missing, the empty array at the end is returned.
                if (node.TryGetTokensBuffer(out var sourceUnit, out var document, out var tokensBuffer) && sourceUnit.Projection.HasSourceSnapshot(out var src))
                {
                    var ss_from = document.SourceSnapshot;
                    var ss_on = sourceUnit.TextSnapshot;
                    // The requested range can only be tracked forward when the document's source
                    // snapshot and the projection source belong to the same owner.
                    if (ss_from.Owner == src.Owner)
                    {
                        // The range becomes a span in the document's snapshot, is tracked forward
                        // onto the projection's source snapshot, and is then mapped into the
                        // unit's text; when that last mapping fails, the whole current snapshot is
                        // used instead.
                        var trackingSpan = inlay.Range.ToSpan(ss_from).TrackSpan(ss_from, src, true, false);
                        if (!sourceUnit.TryMapFromSource(trackingSpan, out var onFormattedks))
                        {
                            // change to current source if we can't map from original doc
                            onFormattedks = ss_on.Span();
                        }

                        // The provider receives both the mapped span and the original LSP range,
                        // so it can filter in either coordinate system.
                        var hints = _inlayProvider.GetInlayHints(node, onFormattedks, sourceUnit.Projection, inlay.Range, cancellation);
                        if (hints != null)
                        {
                            return hints;
                        }
                    }
                }
            }

            // Every failing case returns an empty array rather than null.
            return Array.Empty<LSP.InlayHint>();
        }

        /// <summary>
        /// resolve
        /// </summary>
        [RpcMethod("inlayHint/resolve")]
        LSP.InlayHint ProcessInlayHintResolve(LSP.InlayHint inlay, CancellationToken cancellation) => inlay;

        [RpcMethod("textDocument/prepareTypeHierarchy")]
        async ValueTask<TypeHierarchyItem[]> PrepareTypeHierarchy(TypeHierarchyPrepareParams position, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();

            // With the feature inactive, a message about the feature is shown to the user and the
            // request returns null.
            if (!VsCodeFeatures.TypeHierarchy.IsActive())
            {
                this.ShowLicenseMessage(VsCodeFeatures.TypeHierarchy);
                return null;
            }

            // Resolution can succeed and still find no type at the position; both that case and a
            // failed resolution return null.
            if (NodeUtils.ResolveTypeHierarchyAt(position, EnsureProject(position.TextDocument), out var selection))
            {
                return selection != null ? new[] { selection } : null;
            }
            else
            {
                return null;
            }
        }

        [RpcMethod("typeHierarchy/subtypes")]
        async ValueTask<TypeHierarchyItem[]> TypeHierarchySubtypes(TypeHierarchyParams p, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();

            // The item's Data is what EnumerateTypeHierarchyTypes reads back, so an item without
            // it cannot be expanded.
            if (p.Item == null || p.Item.Data == null)
            {
                return null;
            }

            var sups = new List<TypeHierarchyItem>();
            // The graph is walked for subtypes (or trait users when the node is a trait), so the
            // derived types are listed.
            var graph = _project.GetClassRefGraph();

            // An item can stand for several types; primitive and non-object types have no subtypes
            // and are skipped.
            foreach (var tref in NodeUtils.EnumerateTypeHierarchyTypes(p.Item, out var tyctx, out _))
            {
                if (tref.IsPrimitiveType || !tref.IsObject)
                {
                    continue;
                }

                // Lookup in the reference graph is by qualified name, and nodes that do not exist
                // as declarations are skipped.
                var node = graph[tref.QualifiedName];
                if (node is not { Exists: true })
                {
                    continue;
                }

                // Get all sub types
                var baseTypes = node.IsTrait
                    ? node.GetTraitUsers(graph)
                    : node.GetSubTypes(graph);

                foreach (var t in baseTypes)
                {
                    if (t.TryGetNodeContract(out INodeWithSpan typeNode))
                    {
                        // Each subtype is named by its own qualified name, and types whose node
                        // has no span are left out.
                        sups.Add(typeNode.ToTypeHierarchyItem(((ITableWithQualifiedName)t).QualifiedName.ToString()));
                    }
                }
            }

            return sups.ToArray();
        }

        [RpcMethod("typeHierarchy/supertypes")]
        async ValueTask<TypeHierarchyItem[]> TypeHierarchySupertypes(TypeHierarchyParams p, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();

            if (p.Item == null || p.Item.Data == null)
            {
                return null;
            }

            var symbols = new List<TypeHierarchyItem>();
            var enumerable = NodeUtils.EnumerateTypeHierarchyTypes(p.Item, out var ctx, out _);

            // For an Object item, or one that expands to several types, each enumerated type is
            // listed as it is instead of looking up its bases; for an item standing for Foo|int,
            // int becomes a Struct entry named by the type context and Foo becomes its class
            // entry.
            if (p.Item.Kind == LSP.SymbolKind.Object || enumerable.Count > 1) // there are interface bases or implementations of an interface
            {
                var enumerator = enumerable.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var ty = enumerator.Current;

                    if (!ty.IsObject || ty.IsPrimitiveType)
                    {
                        symbols.Add(new TypeHierarchyItem()
                        {
                            Name = ctx.ToString(enumerator.CurrentMask, false, false, true, default, null, default, 3), // $int, $string...
                            Kind = LSP.SymbolKind.Struct,
                        });
                        continue;
                    }

                    var item = NodeUtils.ToTypeHierarchyItem(_project.Tables.GetClass(ty.QualifiedName));
                    if (item != null)
                    {
                        // Generic types are renamed with the full formatted type, including type
                        // arguments, instead of the bare class name.
                        if (ty.TypeArguments.Length != 0)
                        {
                            item.Name = ctx.ToString(enumerator.CurrentMask, false, false, true, default, null, TypeRefContext.QualifiedNameToStringType.Fullname, 3);
                        }
                        symbols.Add(item);
                    }
                }
            }
            else // there is a single type definition or implementation of an interface
            {
                // The single-type branch lists the class's declared base, its implemented
                // interfaces and its used traits.
                var type = _project.Tables.GetClass(enumerable.FirstOrDefault().QualifiedName);
                if (type == null)
                {
                    // A name with no class in the tables yields a null result rather than an empty
                    // list.
                    return null;
                }

                // base type
                var baseName = type.BaseClassName;
                // The base class is added only when one is declared and its declaration can be
                // found with a span.
                if (baseName.HasValue && _project.Tables.GetClass(baseName.QualifiedName).TryGetNodeContract(out INodeWithSpan node))
                {
                    symbols.Add(NodeUtils.ToTypeHierarchyItem(node, baseName));
                }

                // implementing interfaces
                foreach (var iname in type.Implements)
                {
                    if (_project.Tables.GetClass(iname.QualifiedName).TryGetNodeContract(out INodeWithSpan interfaceNode))
                    {
                        symbols.Add(NodeUtils.ToTypeHierarchyItem(interfaceNode, iname));
                    }
                }

                // used traits
                if (type.TryGetNodeContract(out ITableTypeWithTraits twt))
                {
                    // The trait lists of every use statement are flattened, and only named type
                    // references are resolved.
                    foreach (var traituse in twt.Traits.SelectMany(x => x.TraitsList).OfType<INamedTypeRef>())
                    {
                        if (_project.Tables.GetClass(traituse.ClassName).TryGetNodeContract(out INodeWithSpan traitNode))
                        {
                            symbols.Add(NodeUtils.ToTypeHierarchyItem(traitNode, traituse.ClassName.ToString()));
                        }
                    }
                }
            }

            // Null items, which can come from ToTypeHierarchyItem in the multi-type branch, are
            // removed before returning.
            return symbols.WhereNotNull().ToArray();
        }

        /// <summary>
        /// Called when invoking 'Prepare Call Hierarchy'
        /// </summary>
        [RpcMethod("textDocument/prepareCallHierarchy")]
        async ValueTask<CallHierarchyItem[]> PrepareCallHierarchy(CallHierarchyPrepareParams p, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();

            // As with type hierarchy, an inactive feature shows a message about the feature and
            // returns null; the incoming and outgoing call handlers below have no such gate.
            if (!VsCodeFeatures.CallHierarchy.IsActive())
            {
                this.ShowLicenseMessage(VsCodeFeatures.CallHierarchy);
                return null;
            }

            // All call hierarchy work, including cancellation, is left to the provider.
            return await _callHierarchyProvider.PrepareCallHierarchy(p, cancellation);
        }

        [RpcMethod("callHierarchy/incomingCalls")]
        async ValueTask<CallHierarchyIncomingCall[]> CallHierarchyIncoming(CallHierarchyIncomingCallsParams p, CancellationToken cancellation)
        {
            return await _callHierarchyProvider.GetIncomingCalls(p, cancellation);
        }

        [RpcMethod("callHierarchy/outgoingCalls")]
        async ValueTask<CallHierarchyOutgoingCall[]> CallHierarchyOutgoing(CallHierarchyOutgoingCallsParams p, CancellationToken cancellation)
        {
            return await _callHierarchyProvider.GetOutgoingCalls(p, cancellation);
        }

        /// <summary>
        /// This request is sent from the client to the server to resolve semantic tokens for a given file. 
        /// Semantic tokens are used to add additional color information to a file that depends on language specific symbol information. 
        /// A semantic token request usually produces a large result.The protocol therefore supports encoding tokens with numbers.In addition optional support for deltas is available.
        /// </summary>
        [RpcMethod("textDocument/semanticTokens/full")]
        SemanticTokens ResolveSemanticTokens(SemanticTokensParams p, CancellationToken cancellation)
            => _semanticTokensProvider.ResolveTokens(p);

        /// <summary>
        /// Full-document and range requests differ only by their parameter type, which selects the
        /// matching provider overload.
        /// </summary>
        [RpcMethod("textDocument/semanticTokens/range")]
        SemanticTokens ResolveSemanticTokens(SemanticTokensRangeParams p, CancellationToken cancellation)
            => _semanticTokensProvider.ResolveTokens(p);

        /// <summary>
        /// Retrieves the list of available experimental or optional features provided by the language server.
        /// </summary>
        [RpcMethod("renvilia/features")]
        RenviliaFeaturesResponse getFeatures(RenviliaFeaturesRequest p, CancellationToken cancellation)
        {
            // The feature request is answered by the feature registry directly.
            return VsCodeFeatures.ProcessRequest(p);
        }

        /// <summary>
        /// Sends a custom Json-Rpc command that returns with a list of &lt;?php ... ?> artifacts.
        /// </summary>
        [RpcMethod("renvilia/phpArtifacts")]
        Renvilia.PHP.LSP.Protocol.Renvilia.PhpArtifact[] getArtifacts(GetPhpArtifactsParams p, CancellationToken cancellation)
        {
            // The artifacts are computed from the opened document that matches the request, not
            // from the project node.
            return _artifactsProvider.GetPhpArtifacts(GetOpenedDocument(p.TextDocument));
        }

        [RpcMethod("renvilia/clearComposerCache")]
        void clearComposerCache(CancellationToken cancellation)
        {
            // With no project loaded this does nothing; otherwise the composer node collection is
            // forced to refresh.
            _project?.ComposerNodesCollection.ForceRefresh();
        }

        /// <summary>
        /// Sends a custom Json-Rpc command that returns with the list of built-in functions stubs from PHP Manual (including extensions).
        /// </summary>
        [RpcMethod("renvilia/stubs")]
        GetStubsResponse getStubs(CancellationToken cancellation)
        {
            // The enabled list comes from the manual collection and the book names from
            // ManualNodes, while Stubs is always sent as an empty array.
            return new()
            {
                Enabled = PhpManualCollection.Instance.Stubs,
                Defaults = ManualNodes.StandardBookNames,
                Extensions = ManualNodes.GetBookNames(),
                Stubs = Array.Empty<string>(),
            };
        }
    }
}
