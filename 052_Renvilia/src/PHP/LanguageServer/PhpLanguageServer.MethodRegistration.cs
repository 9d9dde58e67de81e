/*
 * Connects each JSON-RPC method name the PHP language server answers to the handler that serves
 * it: standard LSP methods such as hover, completion, rename and formatting, and custom
 * "renvilia/..." methods such as test discovery and phar content. Each request registration pairs
 * a reader, which deserializes the incoming params, with a writer, which serializes the handler's
 * result back to the client. Notifications get a reader but no writer, because the client expects
 * no reply. Where a handler needs no input, the params are read as a raw JsonElement and dropped
 * through the `_` lambda parameter, so only the cancellation token reaches it. Both semantic-token
 * variants, full and range, go to handlers named ResolveSemanticTokens, while their params are
 * read by different readers.
 */
using Renvilia.LanguageServer;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP;
using Renvilia.PHP.LSP.Protocol;
using Renvilia.PHP.LSP.Protocol.Renvilia;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Phar;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.TestAdapter;
using Renvilia.Text;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Renvilia.PHP.LanguageServer
{
    /// <summary>
    /// PHP Language Server.
    /// </summary>
    public partial class PhpLanguageServer : CommonLanguageServer, Renvilia.PHP.LSP.Text.ITextDocumentFactory, Renvilia.PHP.LSP.Threading.IWorker, IDisposable, IWorkspaceHost, IMessageWriterProvider, IPHPDocSetting, IServiceProvider
    {
        /// <summary>
        /// Registers custom PHP language server methods.
        /// </summary>
        void RegisterPhpLanguageServerMethods()
        {
            // notification: workspace/diagnostics/refresh
            RegisterNotification("workspace/diagnostics/refresh", CommonRpcContext.Reader.JsonElement,
                (_, cancellation) =>
                {
                    // The JsonElement payload is thrown away and only the cancellation token is
                    // passed on. Because this is a notification, anything OnSendDiagnostics
                    // produces is never returned as a reply to the client. This differs from the
                    // "workspace/diagnostics" request registered just below, whose result
                    // GetWorkspaceDiagnostics hands to a writer that sends the array of
                    // PublishDiagnosticsParams back to the caller.
                    OnSendDiagnostics(cancellation);
                });

            // response: GetWorkspaceDiagnostics() -> PublishDiagnosticsParams[]
            RegisterRequest("workspace/diagnostics", CommonRpcContext.Reader.JsonElement, CommonRpcContext.Writer.IEnumerablePublishDiagnosticsParams,
                (_, cancellation) => GetWorkspaceDiagnostics(cancellation));

            // request: executeCommand(ExecuteCommandParams) -> any
            RegisterRequest("workspace/executeCommand", RpcContext.Reader.ExecuteCommandParams, CommonRpcContext.Writer.Object, ExecuteCommand);

            // request: textDocument/onTypeFormatting(DocumentOnTypeFormattingParams) -> TextEdit[]
            RegisterRequest("textDocument/onTypeFormatting", RpcContext.Reader.DocumentOnTypeFormattingParams, CommonRpcContext.Writer.IListTextEdit,
                HandleTypeFormatting);

            // request: textDocument/codeAction(CodeActionParams) -> CodeAction[]
            RegisterRequest("textDocument/codeAction", RpcContext.Reader.CodeActionParams, RpcContext.Writer.IListCodeAction,
                ProcessCodeActionAsync);

            // request: codeAction/resolve(CodeAction) -> CodeAction
            RegisterRequest("codeAction/resolve", RpcContext.Reader.CodeAction, RpcContext.Writer.CodeAction,
                ResolveCodeActionAsync);

            // request: textDocument/codeLens(CodeLensParams) -> CodeLens[]
            RegisterRequest("textDocument/codeLens", RpcContext.Reader.CodeLensParams, RpcContext.Writer.CodeLensArray,
                ProcessCodeLensRequestAsync);

            // request: codeLens/resolve(CodeLens) -> CodeLens
            RegisterRequest("codeLens/resolve", RpcContext.Reader.CodeLens, RpcContext.Writer.CodeLens,
                ProcessCodeLensResolveAsync);

            // request: textDocument/inlayHint(InlayHintParams) -> InlayHint[]
            RegisterRequest("textDocument/inlayHint", RpcContext.Reader.InlayHintParams, RpcContext.Writer.InlayHintArray,
                ProcessInlayHintRequestAsync);

            // request: inlayHint/resolve(InlayHint) -> InlayHint
            RegisterRequest("inlayHint/resolve", RpcContext.Reader.InlayHint, RpcContext.Writer.InlayHint,
                ProcessInlayHintResolve);

            // request: textDocument/prepareTypeHierarchy(TypeHierarchyPrepareParams) -> TypeHierarchyItem[]
            RegisterRequest("textDocument/prepareTypeHierarchy", RpcContext.Reader.TypeHierarchyPrepareParams, RpcContext.Writer.TypeHierarchyItemArray,
                PrepareTypeHierarchy);

            // request: typeHierarchy/supertypes(TypeHierarchyParams) -> TypeHierarchyItem[]
            RegisterRequest("typeHierarchy/supertypes", RpcContext.Reader.TypeHierarchyParams, RpcContext.Writer.TypeHierarchyItemArray,
                TypeHierarchySupertypes);

            // request: typeHierarchy/subtypes(TypeHierarchyParams) -> TypeHierarchyItem[]
            RegisterRequest("typeHierarchy/subtypes", RpcContext.Reader.TypeHierarchyParams, RpcContext.Writer.TypeHierarchyItemArray,
                TypeHierarchySubtypes);

            // request: textDocument/prepareCallHierarchy(CallHierarchyPrepareParams) -> CallHierarchyItem[]
            RegisterRequest("textDocument/prepareCallHierarchy", RpcContext.Reader.CallHierarchyPrepareParams, RpcContext.Writer.CallHierarchyItemArray,
                PrepareCallHierarchy);

            // request: callHierarchy/incomingCalls(CallHierarchyIncomingCallsParams) -> CallHierarchyIncomingCall[]
            RegisterRequest("callHierarchy/incomingCalls", RpcContext.Reader.CallHierarchyIncomingCallsParams, RpcContext.Writer.CallHierarchyIncomingCallArray,
                CallHierarchyIncoming);

            // request: callHierarchy/outgoingCalls(CallHierarchyOutgoingCallsParams) -> CallHierarchyOutgoingCall[]
            RegisterRequest("callHierarchy/outgoingCalls", RpcContext.Reader.CallHierarchyOutgoingCallsParams, RpcContext.Writer.CallHierarchyOutgoingCallArray,
                CallHierarchyOutgoing);

            // request: textDocument/semanticTokens/full(SemanticTokensParams) -> SemanticTokens
            RegisterRequest("textDocument/semanticTokens/full", RpcContext.Reader.SemanticTokensParams, RpcContext.Writer.SemanticTokens,
                ResolveSemanticTokens);

            // request: textDocument/semanticTokens/range(SemanticTokensRangeParams) -> SemanticTokens
            RegisterRequest("textDocument/semanticTokens/range", RpcContext.Reader.SemanticTokensRangeParams, RpcContext.Writer.SemanticTokens,
                ResolveSemanticTokens);

            // request: renvilia/features(RenviliaFeaturesRequest) -> RenviliaFeaturesResponse
            RegisterRequest("renvilia/features", RpcContext.Reader.RenviliaFeaturesRequest, RpcContext.Writer.RenviliaFeaturesResponse,
                getFeatures);

            // request: renvilia/phpArtifacts(GetPhpArtifactsParams) -> PhpArtifact[]
            RegisterRequest("renvilia/phpArtifacts", RpcContext.Reader.GetPhpArtifactsParams, RpcContext.Writer.PhpArtifactArray,
                getArtifacts);

            // notification: renvilia/clearComposerCache
            RegisterNotification("renvilia/clearComposerCache", CommonRpcContext.Reader.JsonElement,
                (_, cancellation) =>
                {
                    // Any payload sent with this notification is ignored, and clearComposerCache
                    // receives only the cancellation token. Being a JSON-RPC notification, it
                    // sends no response. The client therefore gets no completion or error result
                    // for the cache clear through this method.
                    clearComposerCache(cancellation);
                });

            // request: renvilia/stubs []
            RegisterRequest("renvilia/stubs", CommonRpcContext.Reader.JsonElement, RpcContext.Writer.GetStubsResponse, (_, cancellation) => getStubs(cancellation));

            // request: renvilia/conventions({ projectRoot: string }) -> { [absolutePath:string]: RenviliaConvention }
            RegisterRequest("renvilia/conventions", CommonRpcContext.Reader.JsonElement, RpcContext.Writer.DictionaryStringRenviliaConvention,
                (_, cancellation) => getConventions(cancellation));

            // notification: renvilia/editorOptions
            RegisterNotification("renvilia/editorOptions", RpcContext.Reader.EditorOptions, onEditorOptions);

            // request: renvilia/importClassCheck(ImportClassParams) -> string[]
            RegisterRequest("renvilia/importClassCheck", RpcContext.Reader.ImportClassParams, CommonRpcContext.Writer.StringArray,
                ImportClassCheck);

            // request: renvilia/importClassResolve(ImportClassParams) -> CodeAction[]
            RegisterRequest("renvilia/importClassResolve", RpcContext.Reader.ImportClassParams, RpcContext.Writer.IListCodeAction,
                ImportClassResolve);

            // request: renvilia/project/listDocuments -> TextDocumentIdentifier[]
            RegisterRequest("renvilia/project/listDocuments", CommonRpcContext.Reader.JsonElement, CommonRpcContext.Writer.IListTextDocumentIdentifier,
                (_, cancellation) => ListFiles(cancellation));

            // request: renvilia/implementOverridesResolve(ImplementOverridesParams) -> CodeAction[]
            RegisterRequest("renvilia/implementOverridesResolve", RpcContext.Reader.ImplementOverridesParams, RpcContext.Writer.IListCodeAction,
                ImplementOverridesResolve);

            // request: textDocument/inlineCompletion(InlineCompletionParams) -> InlineCompletionList
            RegisterRequest("textDocument/inlineCompletion", CommonRpcContext.Reader.InlineCompletionParams, CommonRpcContext.Writer.InlineCompletionList,
                ResolveInlineCompletion);

            // request: renvilia/resolveToken(ResolveTokenParams) -> ResolveTokenResult
            RegisterRequest("renvilia/resolveToken", RpcContext.Reader.ResolveTokenParams, RpcContext.Writer.ResolveTokenResult,
                ProcessResolveToken);

            // request: renvilia/pharContent (TextDocumentIdentifier)
            RegisterRequest("renvilia/pharContent", CommonRpcContext.Reader.TextDocumentIdentifier, CommonRpcContext.Writer.String,
                ProcessGetPharContent);

            // request: renvilia/phpManual (TextDocumentIdentifier)
            RegisterRequest("renvilia/phpManual", CommonRpcContext.Reader.TextDocumentIdentifier, CommonRpcContext.Writer.String,
                ProcessGetPhpManualContent);

            // request: renvilia/discoverTests(DiscoverTestsParams) -> TestCaseResult[]
            RegisterRequest("renvilia/discoverTests", RpcContext.Reader.DiscoverTestsParams, RpcContext.Writer.IListTestCaseResult,
                ProcessDiscoverTestsAsync);

            // request: renvilia/discoverTodos(DiscoverTodosParams) -> TodoLocation[]
            RegisterRequest("renvilia/discoverTodos", RpcContext.Reader.DiscoverTodosParams, RpcContext.Writer.IListTodoLocation,
                ProcessDiscoverTodos);

            // request: renvilia/resolveAutos(ResolveInlineValuesParams) -> InlineValue[]
            RegisterRequest("renvilia/resolveAutos", RpcContext.Reader.ResolveInlineValuesParams, RpcContext.Writer.IListInlineValue,
                ProcessInlineValues);

            // request: textDocument/foldingRange(FoldingRangeParams) -> FoldingRange[]
            RegisterRequest("textDocument/foldingRange", RpcContext.Reader.FoldingRangeParams, RpcContext.Writer.IEnumerableFoldingRange,
                ProcessFoldingRange);

            // request: renvilia/validateExpression(ValidateExpressionParams) -> response
            RegisterRequest("renvilia/validateExpression", RpcContext.Reader.ValidateExpressionParams, CommonRpcContext.Writer.String,
                ProcessValidateExpression);

            // request: textDocument/hover(TextDocumentPositionParams) -> Hover
            RegisterRequest("textDocument/hover", CommonRpcContext.Reader.TextDocumentPositionParams, CommonRpcContext.Writer.Hover,
                HandleHover);

            // request: textDocument/completion(CompletionParams) -> CompletionList
            RegisterRequest("textDocument/completion", RpcContext.Reader.CompletionParams, CommonRpcContext.Writer.CompletionList,
                HandleCompletion);

            // request: completionItem/resolve(CompletionItem) -> CompletionItem
            RegisterRequest("completionItem/resolve", CommonRpcContext.Reader.CompletionItem, CommonRpcContext.Writer.NullableCompletionItem,
                ProcessCompletionItemResolve);

            // request: textDocument/definition(TextDocumentPositionParams) -> Location[]
            RegisterRequest("textDocument/definition", CommonRpcContext.Reader.TextDocumentPositionParams, CommonRpcContext.Writer.IEnumerableLocation,
                HandleGotoDefinition);

            // request: textDocument/typeDefinition(TypeDefinitionParams) -> Location[]
            RegisterRequest("textDocument/typeDefinition", RpcContext.Reader.TypeDefinitionParams, CommonRpcContext.Writer.LocationArray,
                HandleGotoTypeDefinition);

            // request: textDocument/references(ReferenceParams) -> Location[]
            RegisterRequest("textDocument/references", RpcContext.Reader.ReferenceParams, CommonRpcContext.Writer.IEnumerableLocation,
                HandleFindReferences);

            // request: textDocument/implementation(ImplementationParams) -> Location[]
            RegisterRequest("textDocument/implementation", RpcContext.Reader.ImplementationParams, CommonRpcContext.Writer.IEnumerableLocation,
                HandleFindImplementation);

            // request: textDocument/documentSymbol(DocumentSymbolParams) -> DocumentSymbol[]
            RegisterRequest("textDocument/documentSymbol", RpcContext.Reader.DocumentSymbolParams, RpcContext.Writer.IEnumerableDocumentSymbol,
                ProcessDocumentSymbol);

            // request: workspace/symbol(WorkspaceSymbolParams) -> SymbolInformation[]
            RegisterRequest("workspace/symbol",
                RpcContext.Reader.WorkspaceSymbolParams, CommonRpcContext.Writer.IEnumerableSymbolInformation, ProcessWorkspaceSymbol);

            // request: textDocument/signatureHelp(TextDocumentPositionParams) -> SignatureHelp
            RegisterRequest("textDocument/signatureHelp",
                CommonRpcContext.Reader.TextDocumentPositionParams, RpcContext.Writer.SignatureHelp, ProcessSignatureHelp);

            // request: textDocument/diagnostic(DocumentDiagnosticParams) -> DocumentDiagnosticReport
            RegisterRequest("textDocument/diagnostic", CommonRpcContext.Reader.DocumentDiagnosticParams, CommonRpcContext.Writer.DocumentDiagnosticReport,
                GetDiagnostics);

            // request: textDocument/prepareRename(PrepareRenameParams) -> Range
            RegisterRequest("textDocument/prepareRename", RpcContext.Reader.PrepareRenameParams, CommonRpcContext.Writer.NullableRange,
                ProcessPrepareRename);

            // request: textDocument/rename(RenameParams) -> WorkspaceEdit
            RegisterRequest("textDocument/rename", RpcContext.Reader.RenameParams, RpcContext.Writer.WorkspaceEdit,
                ProcessRename);

            // request: textDocument/documentHighlight(TextDocumentPositionParams) -> DocumentHighlight[]
            RegisterRequest("textDocument/documentHighlight", CommonRpcContext.Reader.TextDocumentPositionParams, RpcContext.Writer.IEnumerableDocumentHighlight,
                ProcessHighlight);

            // request: textDocument/linkedEditingRange(LinkedEditingRangeParams) -> LinkedEditingRanges
            RegisterRequest("textDocument/linkedEditingRange", RpcContext.Reader.LinkedEditingRangeParams, RpcContext.Writer.LinkedEditingRanges,
                ProcessLinkedEditingRange);

            // request: textDocument/selectionRange(SelectionRangeParams) -> SelectionRange[]
            RegisterRequest("textDocument/selectionRange", RpcContext.Reader.SelectionRangeParams, RpcContext.Writer.SelectionRangeArray,
                ProcessSelectionRange);

            // request: renvilia/phpRangeFormatting(PhpDocumentRangeFormattingParams) -> TextEdit[]
            RegisterRequest("renvilia/phpRangeFormatting", RpcContext.Reader.PhpDocumentRangeFormattingParams, CommonRpcContext.Writer.IListTextEdit,
                ProcessPhpFormattingAsync);

            // request: textDocument/rangeFormatting(DocumentRangeFormattingParams) -> TextEdit[]
            RegisterRequest("textDocument/rangeFormatting", RpcContext.Reader.DocumentRangeFormattingParams, CommonRpcContext.Writer.IListTextEdit,
                ProcessFormatting);

            // notification: renvilia/didReadFile(DidReadFileParams)
            RegisterNotification<DidReadFileParams>("renvilia/didReadFile", RpcContext.Reader.DidReadFileParams, ProcessDocumentContent);

            // notification: workspace/didChangeWorkspaceFolders
            RegisterNotification<DidChangeWorkspaceFoldersParams>("workspace/didChangeWorkspaceFolders", RpcContext.Reader.DidChangeWorkspaceFoldersParams, (p, ct) => ProcessWorkspaceChangeFolders(p?.Event, ct));

            // ProcessFileSystemChanges is registered as a method group, so it receives the whole
            // deserialized DidChangeWatchedFilesParams together with the token. The folder-change
            // registration above is different: its lambda unwraps `p?.Event`, so null params reach
            // ProcessWorkspaceChangeFolders as a null event. This registration does no such
            // unwrapping and passes the params object unchanged.
            RegisterNotification<DidChangeWatchedFilesParams>("workspace/didChangeWatchedFiles", RpcContext.Reader.DidChangeWatchedFilesParams, ProcessFileSystemChanges);
        }
    }
}
