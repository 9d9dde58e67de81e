namespace Renvilia.LanguageServer.JsonRpc
{
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.JsonRpc.RpcRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.Renvilia.TelemetryParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.ResponseError))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.Command))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.Position))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.PHP.Text.Span))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.CancelParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.InitializeResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.DidOpenTextDocumentParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.DidChangeTextDocumentParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.DidCloseTextDocumentParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.DidChangeConfigurationParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.ConfigurationParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.PublishDiagnosticsParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.PublishDiagnosticsParams>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.ShowMessageParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.LogMessageParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.TextDocumentPositionParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.CompletionList))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.CompletionItem?))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IList<global::Renvilia.LanguageServer.Protocol.TextEdit>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IList<global::Renvilia.LanguageServer.Protocol.TextDocumentIdentifier>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.SymbolInformation))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.SymbolInformation>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.Location[]))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.Hover))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.MarkedString))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.MarkupContent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.InlineCompletionParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.InlineCompletionList))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.StringValue))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.DocumentDiagnosticParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Renvilia.LanguageServer.Protocol.DocumentDiagnosticReport))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(long))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public partial class CommonRpcContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?[]> Create_ObjectArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<object?[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Object?[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#nullable disable // Never annotate the return type due to https://github.com/dotnet/runtime/issues/112081
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }
#nullable enable

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#nullable disable // Never annotate the return type due to https://github.com/dotnet/runtime/issues/112081
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string[]> StringArray
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string[]>)Options.GetTypeInfo(typeof(string[]));
        }
#nullable enable

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string[]> Create_StringArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.String[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = StringArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void StringArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.String[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                writer.WriteStringValue(value[i]);
            }
            writer.WriteEndArray();
        }
        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;
        /// <summary>
        /// Initializes a new instance of the <see cref="global::Renvilia.LanguageServer.JsonRpc.CommonRpcContext"/> class.
        /// </summary>
        public CommonRpcContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validate: false);
                }
            }

            return null;
        }
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validate = true)
        {
            if (validate && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter == null)
                {
                    throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }
            return converter;
        }

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }

            if (type == typeof(char))
            {
                return Create_Char(options);
            }

            if (type == typeof(char[]))
            {
                return Create_CharArray(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.JsonRpc.RpcRequest))
            {
                return Create_RpcRequest(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CancelParams))
            {
                return Create_CancelParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ClientCapabilities))
            {
                return Create_ClientCapabilities(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Command))
            {
                return Create_Command(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionItem))
            {
                return Create_CompletionItem(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionItem?))
            {
                return Create_NullableCompletionItem(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionItemDefaults))
            {
                return Create_CompletionItemDefaults(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionItemKind))
            {
                return Create_CompletionItemKind(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionItemLabelDetails))
            {
                return Create_CompletionItemLabelDetails(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionItemOptions))
            {
                return Create_CompletionItemOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionItemTag))
            {
                return Create_CompletionItemTag(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionItemTag[]))
            {
                return Create_CompletionItemTagArray(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionList))
            {
                return Create_CompletionList(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.CompletionOptions))
            {
                return Create_CompletionOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ConfigurationItem))
            {
                return Create_ConfigurationItem(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ConfigurationItem[]))
            {
                return Create_ConfigurationItemArray(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ConfigurationParams))
            {
                return Create_ConfigurationParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Renvilia.TelemetryParams))
            {
                return Create_TelemetryParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Diagnostic))
            {
                return Create_Diagnostic(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Diagnostic[]))
            {
                return Create_DiagnosticArray(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DiagnosticOptions))
            {
                return Create_DiagnosticOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DiagnosticSeverity))
            {
                return Create_DiagnosticSeverity(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DiagnosticTag))
            {
                return Create_DiagnosticTag(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DiagnosticTag[]))
            {
                return Create_DiagnosticTagArray(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DidChangeConfigurationParams))
            {
                return Create_DidChangeConfigurationParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DidChangeTextDocumentParams))
            {
                return Create_DidChangeTextDocumentParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DidCloseTextDocumentParams))
            {
                return Create_DidCloseTextDocumentParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DidOpenTextDocumentParams))
            {
                return Create_DidOpenTextDocumentParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DocumentDiagnosticParams))
            {
                return Create_DocumentDiagnosticParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DocumentDiagnosticReport))
            {
                return Create_DocumentDiagnosticReport(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DocumentLinkOptions))
            {
                return Create_DocumentLinkOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.DocumentOnTypeFormattingOptions))
            {
                return Create_DocumentOnTypeFormattingOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Hover))
            {
                return Create_Hover(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams))
            {
                return Create_InitializeParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InitializeResult))
            {
                return Create_InitializeResult(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InlayHintOptions))
            {
                return Create_InlayHintOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InlineCompletionContext))
            {
                return Create_InlineCompletionContext(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InlineCompletionItem))
            {
                return Create_InlineCompletionItem(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InlineCompletionList))
            {
                return Create_InlineCompletionList(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InlineCompletionOptions))
            {
                return Create_InlineCompletionOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InlineCompletionParams))
            {
                return Create_InlineCompletionParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InlineCompletionTriggerKind))
            {
                return Create_InlineCompletionTriggerKind(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.InsertTextFormat))
            {
                return Create_InsertTextFormat(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Location))
            {
                return Create_Location(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Location[]))
            {
                return Create_LocationArray(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.LogMessageParams))
            {
                return Create_LogMessageParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.MarkedString))
            {
                return Create_MarkedString(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.MarkupContent))
            {
                return Create_MarkupContent(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Position))
            {
                return Create_Position(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.PublishDiagnosticsParams))
            {
                return Create_PublishDiagnosticsParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Range))
            {
                return Create_Range(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.Range?))
            {
                return Create_NullableRange(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ResponseError))
            {
                return Create_ResponseError(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.SelectedCompletionInfo))
            {
                return Create_SelectedCompletionInfo(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.SemanticTokensLegend))
            {
                return Create_SemanticTokensLegend(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.SemanticTokensOptions))
            {
                return Create_SemanticTokensOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities))
            {
                return Create_ServerCapabilities(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions))
            {
                return Create_CodeActionOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions))
            {
                return Create_CodeLensOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions))
            {
                return Create_ExecuteCommandOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.RenameOptions))
            {
                return Create_RenameOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.Workspace))
            {
                return Create_Workspace(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.Workspace.WorkspaceFolders))
            {
                return Create_WorkspaceFolders(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.ShowMessageParams))
            {
                return Create_ShowMessageParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.SignatureHelpOptions))
            {
                return Create_SignatureHelpOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.StringValue))
            {
                return Create_StringValue(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.SymbolInformation))
            {
                return Create_SymbolInformation(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.SymbolKind))
            {
                return Create_SymbolKind(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.SymbolTag))
            {
                return Create_SymbolTag(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.SymbolTag[]))
            {
                return Create_SymbolTagArray(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.TextDocumentContentChangeEvent))
            {
                return Create_TextDocumentContentChangeEvent(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.TextDocumentContentChangeEvent[]))
            {
                return Create_TextDocumentContentChangeEventArray(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.TextDocumentIdentifier))
            {
                return Create_TextDocumentIdentifier(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.TextDocumentItem))
            {
                return Create_TextDocumentItem(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.TextDocumentPositionParams))
            {
                return Create_TextDocumentPositionParams(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.TextDocumentSyncKind))
            {
                return Create_TextDocumentSyncKind(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.TextDocumentSyncOptions))
            {
                return Create_TextDocumentSyncOptions(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.TextEdit))
            {
                return Create_TextEdit(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.TextEdit[]))
            {
                return Create_TextEditArray(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.VersionedTextDocumentIdentifier))
            {
                return Create_VersionedTextDocumentIdentifier(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.WorkspaceFolder))
            {
                return Create_WorkspaceFolder(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.Protocol.WorkspaceFolder[]))
            {
                return Create_WorkspaceFolderArray(options);
            }

            if (type == typeof(global::Renvilia.PHP.Text.Span))
            {
                return Create_Span(options);
            }

            if (type == typeof(global::Renvilia.LanguageServer.JsonRpc.MessageType))
            {
                return Create_MessageType(options);
            }

            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>))
            {
                return Create_IEnumerableDiagnostic(options);
            }

            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>))
            {
                return Create_IEnumerableLocation(options);
            }

            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.PublishDiagnosticsParams>))
            {
                return Create_IEnumerablePublishDiagnosticsParams(options);
            }

            if (type == typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.SymbolInformation>))
            {
                return Create_IEnumerableSymbolInformation(options);
            }

            if (type == typeof(global::System.Collections.Generic.IEnumerable<object>))
            {
                return Create_IEnumerableObject(options);
            }

            if (type == typeof(global::System.Collections.Generic.IList<global::Renvilia.LanguageServer.Protocol.InlineCompletionItem>))
            {
                return Create_IListInlineCompletionItem(options);
            }

            if (type == typeof(global::System.Collections.Generic.IList<global::Renvilia.LanguageServer.Protocol.TextDocumentIdentifier>))
            {
                return Create_IListTextDocumentIdentifier(options);
            }

            if (type == typeof(global::System.Collections.Generic.IList<global::Renvilia.LanguageServer.Protocol.TextEdit>))
            {
                return Create_IListTextEdit(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::Renvilia.LanguageServer.Protocol.CompletionItem>))
            {
                return Create_IReadOnlyListCompletionItem(options);
            }

            if (type == typeof(global::System.Text.Json.JsonElement))
            {
                return Create_JsonElement(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(object))
            {
                return Create_Object(options);
            }

            if (type == typeof(object[]))
            {
                return Create_ObjectArray(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            if (type == typeof(string[]))
            {
                return Create_StringArray(options);
            }

            return null;
        }
    }
}
