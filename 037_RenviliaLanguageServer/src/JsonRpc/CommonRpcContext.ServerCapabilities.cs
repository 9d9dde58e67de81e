/*
 * Turns language-server capability objects into JSON for a source-generated serializer context.
 * ServerCapabilitiesSerializeHandler writes the whole capabilities object by hand, handing nested
 * option objects to per-type handlers such as those for code-action, code-lens and execute-command
 * options. For each of those three option types there is a Create_ method that builds
 * System.Text.Json type metadata, a PropInit method that describes its properties, and a
 * SerializeHandler that writes it directly. The Create_ methods register the handlers as the fast
 * path, so the handwritten writers and the property metadata have to list the same members to stay
 * in step.
 */
using Renvilia.LanguageServer.Protocol;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Renvilia.LanguageServer.JsonRpc
{
    partial class CommonRpcContext
    {
        #region ServerCapabilities

        /// <summary>
        /// Writes the capabilities as one JSON object with a fixed property order. Every property
        /// is written on every call, whatever its value: non-nullable booleans go through
        /// WriteBoolean, nullable scalars through JsonSerializer with the NullableBoolean or
        /// NullableInt32 metadata, and nested option objects through their own handlers. Adding a
        /// member to ServerCapabilities means adding a matching pair of calls here, or it will
        /// never appear in the output.
        /// </summary>
        private void ServerCapabilitiesSerializeHandler(System.Text.Json.Utf8JsonWriter writer, Renvilia.LanguageServer.Protocol.ServerCapabilities? value)
        {
            // A null capabilities object becomes the JSON literal null and not an empty object,
            // and the method returns before any property is written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Each WritePropertyName below must be followed by exactly one value write;
            // Utf8JsonWriter needs this pairing to keep the object valid.
            writer.WriteStartObject();
            // SelfProfiler is a plain bool, so it is written in one call with its name and always
            // comes out as true or false.
            writer.WriteBoolean(PropName_selfProfiler, value.SelfProfiler);
            writer.WritePropertyName(PropName_mcpServerPort);
            // MCPServerPort is passed through the NullableInt32 metadata, so the value is written
            // by that metadata instead of being left out.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.MCPServerPort, NullableInt32);
            writer.WritePropertyName(PropName_textDocumentSync);
            // Nested objects go through their own handlers after the name has been written, so the
            // handler's output, including its null literal, becomes this property's value.
            TextDocumentSyncOptionsSerializeHandler(writer, value.TextDocumentSync);
            writer.WritePropertyName(PropName_hoverProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.HoverProvider, NullableBoolean);
            writer.WritePropertyName(PropName_completionProvider);
            CompletionOptionsSerializeHandler(writer, value.CompletionProvider);
            writer.WritePropertyName(PropName_inlineCompletionProvider);
            InlineCompletionOptionsSerializeHandler(writer, value.InlineCompletionProvider);
            writer.WritePropertyName(PropName_implementationProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ImplementationProvider, NullableBoolean);
            writer.WritePropertyName(PropName_referencesProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ReferencesProvider, NullableBoolean);
            writer.WritePropertyName(PropName_definitionProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DefinitionProvider, NullableBoolean);
            // TypeDefinitionProvider is a non-nullable bool, unlike the nullable provider flags
            // around it, so it cannot be null and is written directly.
            writer.WriteBoolean(PropName_typeDefinitionProvider, value.TypeDefinitionProvider);
            writer.WritePropertyName(PropName_documentSymbolProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DocumentSymbolProvider, NullableBoolean);
            writer.WritePropertyName(PropName_workspaceSymbolProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.WorkspaceSymbolProvider, NullableBoolean);
            writer.WritePropertyName(PropName_callHierarchyProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.CallHierarchyProvider, NullableBoolean);
            writer.WritePropertyName(PropName_codeActionProvider);
            // CodeActionOptionsSerializeHandler, defined below, writes null when
            // codeActionProvider is null; otherwise it writes a two-member object.
            CodeActionOptionsSerializeHandler(writer, value.codeActionProvider);
            writer.WritePropertyName(PropName_codeLensProvider);
            // Example: with codeLensProvider set to null, the property name is still written and
            // CodeLensOptionsSerializeHandler writes null after it, so the key is present with a
            // null value.
            CodeLensOptionsSerializeHandler(writer, value.codeLensProvider);
            writer.WritePropertyName(PropName_renameProvider);
            RenameOptionsSerializeHandler(writer, value.RenameProvider);
            writer.WritePropertyName(PropName_colorProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ColorProvider, NullableBoolean);
            writer.WritePropertyName(PropName_documentLinkProvider);
            DocumentLinkOptionsSerializeHandler(writer, value.DocumentLinkProvider);
            writer.WritePropertyName(PropName_documentHighlightProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DocumentHighlightProvider, NullableBoolean);
            writer.WritePropertyName(PropName_documentFormattingProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DocumentFormattingProvider, NullableBoolean);
            writer.WritePropertyName(PropName_documentRangeFormattingProvider);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.DocumentRangeFormattingProvider, NullableBoolean);
            writer.WritePropertyName(PropName_documentOnTypeFormattingProvider);
            DocumentOnTypeFormattingOptionsSerializeHandler(writer, value.DocumentOnTypeFormattingProvider);
            writer.WritePropertyName(PropName_signatureHelpProvider);
            SignatureHelpOptionsSerializeHandler(writer, value.SignatureHelpProvider);
            // SelectionRangeProvider, LinkedEditingRangeProvider, TypeHierarchyProvider and
            // foldingRangeProvider are written as plain booleans like TypeDefinitionProvider, so
            // false is emitted explicitly.
            writer.WriteBoolean(PropName_selectionRangeProvider, value.SelectionRangeProvider);
            writer.WritePropertyName(PropName_inlayHintProvider);
            InlayHintOptionsSerializeHandler(writer, value.InlayHintProvider);
            writer.WritePropertyName(PropName_diagnosticProvider);
            DiagnosticOptionsSerializeHandler(writer, value.DiagnosticProvider);
            writer.WriteBoolean(PropName_linkedEditingRangeProvider, value.LinkedEditingRangeProvider);
            writer.WritePropertyName(PropName_semanticTokensProvider);
            SemanticTokensOptionsSerializeHandler(writer, value.SemanticTokensProvider);
            writer.WriteBoolean(PropName_typeHierarchyProvider, value.TypeHierarchyProvider);
            writer.WriteBoolean(PropName_foldingRangeProvider, value.foldingRangeProvider);
            writer.WritePropertyName(PropName_executeCommandProvider);
            ExecuteCommandOptionsSerializeHandler(writer, value.ExecuteCommandProvider);
            writer.WritePropertyName(PropName_workspace);
            WorkspaceSerializeHandler(writer, value.workspace);
            // Closes the object that WriteStartObject opened; every early return happens before
            // that opening, so the start and end calls are always balanced.
            writer.WriteEndObject();
        }

        #endregion

        #region CodeActionOptions

        /// <summary>
        /// Builds the JsonTypeInfo for CodeActionOptions. A converter registered at runtime in the
        /// options takes priority; only when there is none does it assemble object metadata from a
        /// parameterless constructor, the property list and the handwritten writer.
        /// </summary>
        private JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions> Create_CodeActionOptions(JsonSerializerOptions t)
        {
            var options = t;

            // When the options carry a runtime custom converter for this type, the type info comes
            // from that converter and the metadata block is skipped entirely.
            if (!global::System.Text.Json.Serialization.JsonSerializerContext.TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions>(options, out JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions>? jsonTypeInfo))
            {

                // ObjectCreator allows deserialization through the public parameterless
                // constructor, and both parameterized-constructor entries stay null.
                // PropertyMetadataInitializer ignores its argument and calls
                // CodeActionOptionsPropInit with the captured options, and SerializeHandler
                // supplies the direct writing path.
                JsonObjectInfoValues<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => CodeActionOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = CodeActionOptionsSerializeHandler
                };

                // CreateObjectInfo turns the metadata values into type info bound to these
                // options; the property array is produced lazily through
                // PropertyMetadataInitializer.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions>(options, objectInfo);
                // A null NumberHandling sets no number-handling override on this type.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            // Runs on both branches, so type info that came from a runtime converter is also
            // marked as produced by this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the two serializable members of CodeActionOptions, codeActionKinds and
        /// resolveProvider, with getters, setters and names. The array length and the indexes must
        /// match the number of infoN entries.
        /// </summary>
        private static JsonPropertyInfo[] CodeActionOptionsPropInit(global::System.Text.Json.JsonSerializerOptions _)
        {
            // The size 2 matches the two members that CodeActionOptionsSerializeHandler writes.
            var properties = new JsonPropertyInfo[2];

            // JsonPropertyName is null, so the JSON name comes from PropertyName and any naming
            // policy in the options, while the fast-path handler writes the name held in
            // PropName_codeActionKinds. AttributeProviderFactory looks up the property through
            // reflection so its attributes are available when requested.
            var info0 = new JsonPropertyInfoValues<string?[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions)obj).codeActionKinds,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions)obj).codeActionKinds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "codeActionKinds",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions).GetProperty("codeActionKinds", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // CreatePropertyInfo takes string[] as its type argument; the nullable annotations in
            // info0 do not change the runtime type.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String[]>(_, info0);
            // resolveProvider is declared here as a non-nullable bool, which is why the handler
            // writes it with WriteBoolean.
            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions)obj).resolveProvider,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions)obj).resolveProvider = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "resolveProvider",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions).GetProperty("resolveProvider", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The last slot is filled just before the array is returned; a slot left empty would
            // leave a null entry in the returned array.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(_, info1);
            return properties;
        }

        /// <summary>
        /// Writes CodeActionOptions as an object holding the kinds array and the resolve flag, or
        /// null when the value is null.
        /// </summary>
        private void CodeActionOptionsSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeActionOptions? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The array is handed to StringArraySerializeHandler after its name, so that helper
            // must write exactly one JSON value.
            writer.WritePropertyName(PropName_codeActionKinds);
            StringArraySerializeHandler(writer, value.codeActionKinds);
            // resolveProvider is always written; a default instance yields false here, not an
            // absent key.
            writer.WriteBoolean(PropName_resolveProvider, value.resolveProvider);
            writer.WriteEndObject();
        }

        #endregion

        #region CodeLensOptions

        /// <summary>
        /// Follows the same steps as Create_CodeActionOptions: a runtime converter wins, otherwise
        /// object metadata is built with CodeLensOptionsPropInit and
        /// CodeLensOptionsSerializeHandler, and OriginatingResolver is set in both cases.
        /// </summary>
        private JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions> Create_CodeLensOptions(JsonSerializerOptions t)
        {
            var options = t;

            if (!global::System.Text.Json.Serialization.JsonSerializerContext.TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions>(options, out JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions>? jsonTypeInfo))
            {

                JsonObjectInfoValues<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => CodeLensOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = CodeLensOptionsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// CodeLensOptions has a single described member, resolveProvider, so the array holds one
        /// entry.
        /// </summary>
        private static JsonPropertyInfo[] CodeLensOptionsPropInit(global::System.Text.Json.JsonSerializerOptions _)
        {
            var properties = new JsonPropertyInfo[1];

            // Here resolveProvider is bool?, unlike the bool of the same name in
            // CodeActionOptions, so it can carry null as well as true or false.
            var info0 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions)obj).resolveProvider,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions)obj).resolveProvider = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "resolveProvider",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions).GetProperty("resolveProvider", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The nullable type argument bool? must match the declared type of info0 and the type
            // given to GetProperty, or the lookup of the member for its attributes would not
            // match.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(_, info0);
            return properties;
        }

        /// <summary>
        /// Writes CodeLensOptions as an object with one member, or null for a null value.
        /// </summary>
        private void CodeLensOptionsSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Renvilia.LanguageServer.Protocol.ServerCapabilities.CodeLensOptions? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_resolveProvider);
            // Because the flag is nullable it goes through the NullableBoolean metadata instead of
            // WriteBoolean. Example: a null resolveProvider still produces the key, followed by
            // the value that metadata writes.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.resolveProvider, NullableBoolean);
            writer.WriteEndObject();
        }

        #endregion

        #region ExecuteCommandOptions 

        /// <summary>
        /// Builds the JsonTypeInfo for ExecuteCommandOptions in the same way as the other Create_
        /// methods, pairing ExecuteCommandOptionsPropInit with
        /// ExecuteCommandOptionsSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions> Create_ExecuteCommandOptions(global::System.Text.Json.JsonSerializerOptions t)
        {
            var options = t;

            if (!global::System.Text.Json.Serialization.JsonSerializerContext.TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions>(options, out JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (_) => ExecuteCommandOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ExecuteCommandOptionsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the one member, commands, for serializers that work from property metadata
        /// instead of the handwritten writer.
        /// </summary>
        private static JsonPropertyInfo[] ExecuteCommandOptionsPropInit(global::System.Text.Json.JsonSerializerOptions _)
        {
            var properties = new JsonPropertyInfo[1];

            // Unlike the other properties, JsonPropertyName is set explicitly to "commands", so in
            // this metadata the name is fixed and not changed by a naming policy in the options.
            var info0 = new JsonPropertyInfoValues<string[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions)obj).commands,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions)obj).commands = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "commands",
                JsonPropertyName = "commands",
                AttributeProviderFactory = () => typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions).GetProperty("commands", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The single entry fills the one-slot array.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String[]>(_, info0);
            return properties;
        }

        /// <summary>
        /// Writes ExecuteCommandOptions as an object containing the commands array, or null when
        /// the value is null.
        /// </summary>
        private void ExecuteCommandOptionsSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Renvilia.LanguageServer.Protocol.ServerCapabilities.ExecuteCommandOptions? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_commands);

            // The commands array goes through the same StringArraySerializeHandler used for
            // codeActionKinds, so both arrays are written the same way.
            StringArraySerializeHandler(writer, value.commands);

            writer.WriteEndObject();
        }

        #endregion
    }
}
