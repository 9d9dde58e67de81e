using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.JsonRpc;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.CodeActions;
using Renvilia.PHP.LanguageServer.MCP.Protocol;
using Renvilia.PHP.LanguageServer.MCP.Tools.Analysis;
using Renvilia.PHP.LanguageServer.MCP.Tools.Context;
using Renvilia.PHP.LanguageServer.MCP.Tools.Search;
using Renvilia.PHP.LanguageServer.Protocol.Renvilia;
using Renvilia.PHP.LanguageServer.Services;
using Renvilia.PHP.LSP.Protocol.Renvilia;

namespace Renvilia.PHP.LanguageServer.Protocol;

/// <summary>
/// Provides source-generated serialization metadata for the messages of the PHP language server
/// and its MCP server, which <see cref="CommonRpcContext"/> does not know.
/// </summary>
[JsonSourceGenerationOptions(IncludeFields = true)]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(object))]
// workspace
[JsonSerializable(typeof(ApplyWorkspaceEditParams))]
[JsonSerializable(typeof(WorkspaceEdit))]
[JsonSerializable(typeof(TextDocumentEdit))]
[JsonSerializable(typeof(RenameFile))]
[JsonSerializable(typeof(CreateFile))]
[JsonSerializable(typeof(DidChangeWorkspaceFoldersParams))]
[JsonSerializable(typeof(WorkspaceSymbolParams))]
[JsonSerializable(typeof(DidChangeWatchedFilesParams))]
[JsonSerializable(typeof(RegistrationParams<DidChangeWatchedFilesRegistrationOptions>))]
[JsonSerializable(typeof(RegistrationParams<object>))]
[JsonSerializable(typeof(ExecuteCommandParams))]
// text document
[JsonSerializable(typeof(CompletionParams))]
[JsonSerializable(typeof(SignatureHelp))]
[JsonSerializable(typeof(ReferenceParams))]
[JsonSerializable(typeof(ImplementationParams))]
[JsonSerializable(typeof(TypeDefinitionParams))]
[JsonSerializable(typeof(IEnumerable<DocumentHighlight>))]
[JsonSerializable(typeof(DocumentSymbolParams))]
[JsonSerializable(typeof(IEnumerable<DocumentSymbol>))]
[JsonSerializable(typeof(FoldingRangeParams))]
[JsonSerializable(typeof(IEnumerable<FoldingRange>))]
[JsonSerializable(typeof(DocumentOnTypeFormattingParams))]
[JsonSerializable(typeof(DocumentRangeFormattingParams))]
[JsonSerializable(typeof(PhpDocumentRangeFormattingParams))]
[JsonSerializable(typeof(CodeAction))]
[JsonSerializable(typeof(CodeActionParams))]
[JsonSerializable(typeof(IList<CodeAction>))]
[JsonSerializable(typeof(ExtractInterfaceData))]
[JsonSerializable(typeof(CodeLens))]
[JsonSerializable(typeof(CodeLens[]))]
[JsonSerializable(typeof(CodeLensParams))]
[JsonSerializable(typeof(InlayHint))]
[JsonSerializable(typeof(InlayHint[]))]
[JsonSerializable(typeof(InlayHintParams))]
[JsonSerializable(typeof(PrepareRenameParams))]
[JsonSerializable(typeof(RenameParams))]
[JsonSerializable(typeof(LinkedEditingRangeParams))]
[JsonSerializable(typeof(LinkedEditingRanges))]
[JsonSerializable(typeof(SelectionRangeParams))]
[JsonSerializable(typeof(SelectionRange[]))]
[JsonSerializable(typeof(SemanticTokensParams))]
[JsonSerializable(typeof(SemanticTokensRangeParams))]
[JsonSerializable(typeof(SemanticTokens))]
[JsonSerializable(typeof(TypeHierarchyPrepareParams))]
[JsonSerializable(typeof(TypeHierarchyParams))]
[JsonSerializable(typeof(TypeHierarchyItem[]))]
[JsonSerializable(typeof(CallHierarchyPrepareParams))]
[JsonSerializable(typeof(CallHierarchyIncomingCallsParams))]
[JsonSerializable(typeof(CallHierarchyOutgoingCallsParams))]
[JsonSerializable(typeof(CallHierarchyItem[]))]
[JsonSerializable(typeof(CallHierarchyIncomingCall[]))]
[JsonSerializable(typeof(CallHierarchyOutgoingCall[]))]
[JsonSerializable(typeof(CallHierarchyItemData))]
[JsonSerializable(typeof(Diagnostic[]))]
// renvilia/* requests and notifications
[JsonSerializable(typeof(RenviliaFeaturesRequest))]
[JsonSerializable(typeof(RenviliaFeaturesResponse))]
[JsonSerializable(typeof(Dictionary<string, RenviliaConvention>))]
[JsonSerializable(typeof(EditorOptions))]
[JsonSerializable(typeof(GetPhpArtifactsParams))]
[JsonSerializable(typeof(PhpArtifact[]))]
[JsonSerializable(typeof(GetStubsResponse))]
[JsonSerializable(typeof(ImportClassParams))]
[JsonSerializable(typeof(ImplementOverridesParams))]
[JsonSerializable(typeof(ResolveInlineValuesParams))]
[JsonSerializable(typeof(IList<InlineValue>))]
[JsonSerializable(typeof(ResolveTokenParams))]
[JsonSerializable(typeof(ResolveTokenResult))]
[JsonSerializable(typeof(ValidateExpressionParams))]
[JsonSerializable(typeof(DidReadFileParams))]
[JsonSerializable(typeof(DiscoverTestsParams))]
[JsonSerializable(typeof(IList<TestCaseResult>))]
[JsonSerializable(typeof(DiscoverTodosParams))]
[JsonSerializable(typeof(IList<TodoLocation>))]
[JsonSerializable(typeof(LoadStatusParams))]
[JsonSerializable(typeof(OnUnknownSymbolParams))]
[JsonSerializable(typeof(RenviliaNotifications.peekLocationsData))]
[JsonSerializable(typeof(RenviliaNotifications.showLicenseMessageData))]
// MCP server and its tools
[JsonSerializable(typeof(InitializeParam))]
[JsonSerializable(typeof(InitializeResponse))]
[JsonSerializable(typeof(DiscoverResponse))]
[JsonSerializable(typeof(ToolsListParam))]
[JsonSerializable(typeof(ToolsListResponse))]
[JsonSerializable(typeof(ToolsCallParam))]
[JsonSerializable(typeof(ToolsCallResponse))]
[JsonSerializable(typeof(AnalyzeCallsTool.CallsInputParameter))]
[JsonSerializable(typeof(IList<AnalyzeCallsTool.CallsHierarchyNode>))]
[JsonSerializable(typeof(GetFileProblemsTool.GetFileProblemsInputParameter))]
[JsonSerializable(typeof(GetComposerDependenciesTool.GetComposerDependenciesArguments))]
[JsonSerializable(typeof(IList<GetComposerDependenciesTool.GetComposerDependenciesNode>))]
[JsonSerializable(typeof(PhpVersionTool.PhpVersionInput))]
[JsonSerializable(typeof(PhpVersionTool.PhpVersionOutput))]
[JsonSerializable(typeof(FindOccurencesTool.FindOccurencesInput))]
[JsonSerializable(typeof(IList<FindOccurencesTool.FindOccurencesOutputNode>))]
[JsonSerializable(typeof(SearchSymbolTool.SearchSymbolInput))]
[JsonSerializable(typeof(IList<SearchSymbolTool.SearchSymbolOutputNode>))]
internal partial class RpcContext : JsonSerializerContext
{
    /// <summary>
    /// Context that reads incoming messages; spans go over the wire as <c>{"start", "length"}</c>,
    /// as in <see cref="CommonRpcContext.Reader"/>.
    /// </summary>
    public static readonly RpcContext Reader = new(CreateOptions());

    /// <summary>
    /// Context that writes outgoing messages.
    /// </summary>
    public static readonly RpcContext Writer = new(CreateOptions());

    /// <summary>
    /// Options given to a context replace its <see cref="JsonSourceGenerationOptionsAttribute"/>, so
    /// the public fields of the protocol structs are included here too.
    /// </summary>
    static JsonSerializerOptions CreateOptions() => new JsonSerializerOptions
    {
        IncludeFields = true,
        Converters = { new global::Renvilia.LanguageServer.Protocol.Converters.SpanConverter() },
    };
}
