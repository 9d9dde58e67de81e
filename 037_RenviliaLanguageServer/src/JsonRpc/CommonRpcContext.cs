/*
 * Supplies System.Text.Json metadata and direct-writing serializers for the initialize handshake
 * types and for InlayHintOptions, so these objects can be read and written without
 * reflection-based discovery. The Create_ methods first offer a runtime custom converter the
 * chance to take over. Otherwise they build object metadata from three things: a parameterless
 * constructor delegate, a property initializer, and a serialize handler. Each PropInit method
 * describes the type's properties with typed getter and setter delegates, CLR and camelCase JSON
 * names, and a lazy attribute lookup. The SerializeHandler methods write straight to a
 * Utf8JsonWriter in a fixed order, passing nested values to other handlers of this context or to
 * its JsonTypeInfo properties.
 */
namespace Renvilia.LanguageServer.JsonRpc
{
    using System;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using Renvilia.LanguageServer.Protocol;

    public partial class CommonRpcContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the seven InitializeParams property descriptors, each bound to options t. The
        /// slot each one fills fixes the property order seen by metadata-based serialization. The
        /// serializer calls this lazily through PropertyMetadataInitializer rather than when the
        /// context is built.
        /// </summary>
        private static JsonPropertyInfo[] InitializeParamsPropInit(JsonSerializerOptions t)
        {
            // The array length has to match the number of slots assigned below. One extra slot
            // would leave a null entry, and one fewer would make the last assignment throw
            // IndexOutOfRangeException.
            var properties = new JsonPropertyInfo[7];
            // ProcessId is int?, so a JSON null reads back as null instead of 0. Because Converter
            // is null, the int? converter comes from the options. The attribute factory reflects
            // over the property only when attributes are asked for, and it matches on name, return
            // type and zero index parameters.
            var info1 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).ProcessId,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).ProcessId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ProcessId",
                JsonPropertyName = "processId",
                AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams)
                      .GetProperty("ProcessId", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // CreatePropertyInfo turns the plain values into a JsonPropertyInfo tied to options t,
            // so converter lookup and naming follow that options instance.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(t, info1);

            // RootPath and RootUri (next) are plain strings. With IgnoreCondition left default, a
            // null value still appears in output rather than being skipped.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).RootPath,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).RootPath = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RootPath",
                JsonPropertyName = "rootPath",
                AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams)
                      .GetProperty("RootPath", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(t, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).RootUri,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).RootUri = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RootUri",
                JsonPropertyName = "rootUri",
                AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams)
                      .GetProperty("RootUri", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(t, info3);

            // InitializationOptions is held as a JsonElement, so whatever JSON the client sends is
            // kept unparsed for later inspection rather than bound to a fixed type.
            var info4 = new JsonPropertyInfoValues<global::System.Text.Json.JsonElement>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).InitializationOptions,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).InitializationOptions = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "InitializationOptions",
                JsonPropertyName = "initializationOptions",
                AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams)
                      .GetProperty("InitializationOptions", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Text.Json.JsonElement), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(t, info4);

            // Capabilities is a nested object. Its metadata is resolved from the options when this
            // descriptor is created, rather than being described inline here.
            var info5 = new JsonPropertyInfoValues<ClientCapabilities>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).Capabilities,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).Capabilities = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Capabilities",
                JsonPropertyName = "capabilities",
                AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams)
                      .GetProperty("Capabilities", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Renvilia.LanguageServer.Protocol.ClientCapabilities), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(t, info5);

            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).Trace,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).Trace = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Trace",
                JsonPropertyName = "trace",
                AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams)
                      .GetProperty("Trace", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(t, info6);

            // WorkspaceFolders is an array property, so a JSON null and an empty array [] stay
            // distinct after reading: null versus a zero-length array.
            var info7 = new JsonPropertyInfoValues<WorkspaceFolder[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).WorkspaceFolders,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.InitializeParams)obj).WorkspaceFolders = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "WorkspaceFolders",
                JsonPropertyName = "workspaceFolders",
                AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.InitializeParams)
                      .GetProperty("WorkspaceFolders", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Renvilia.LanguageServer.Protocol.WorkspaceFolder[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The last slot filled is index 6, which matches the length of 7 allocated above.
            properties[6] = JsonMetadataServices.CreatePropertyInfo(t, info7);

            return properties;
        }

        /// <summary>
        /// Writes InitializeParams in one pass, in the same order as the descriptors above. Every
        /// property is emitted even when its value is null, since no ignore rule is applied here.
        /// An object with only ProcessId = 42 set comes out as
        /// {"processId":42,"rootPath":null,...}.
        /// </summary>
        private void InitializeParamsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Renvilia.LanguageServer.Protocol.InitializeParams value)
        {
            // A null object is written as the JSON null literal instead of an empty object, which
            // keeps the writer balanced when the caller has already written a property name.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // For values that need a type info or a nested handler, the name is written first. The
            // value call that follows must then produce exactly one JSON value, or the object is
            // left malformed.
            writer.WritePropertyName(PropName_processId);
            // ProcessId goes through this context's NullableInt32 type info, so null becomes null
            // and 1234 becomes 1234 under the options' number settings.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ProcessId, this.NullableInt32);
            // When RootPath is null, WriteString emits "rootPath":null rather than an empty
            // string.
            writer.WriteString(PropName_rootPath, value.RootPath);
            writer.WriteString(PropName_rootUri, value.RootUri);
            writer.WritePropertyName(PropName_initializationOptions);
            // The stored JsonElement is written back as the JSON it holds, by way of the context's
            // JsonElement type info.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.InitializationOptions, this.JsonElement);
            writer.WritePropertyName(PropName_capabilities);
            // The nested capabilities object is written by this context's own handler, which
            // writes either the object or null after the name already emitted.
            this.ClientCapabilitiesSerializeHandler(writer, value.Capabilities);
            writer.WriteString(PropName_trace, value.Trace);
            writer.WritePropertyName(PropName_workspaceFolders);
            // Folders are written by the array handler of this context, so a null array gives
            // "workspaceFolders":null.
            this.WorkspaceFolderArraySerializeHandler(writer, value.WorkspaceFolders);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Resolves the InitializeResult type info on first access through Options.GetTypeInfo and
        /// stores it in the backing field. Later reads reuse the stored value. The cast holds
        /// because asking for the type info of InitializeResult yields a JsonTypeInfo of that same
        /// type.
        /// </summary>
        public JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.InitializeResult> InitializeResult => _InitializeResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.InitializeResult>)Options.GetTypeInfo(typeof(global::Renvilia.LanguageServer.Protocol.InitializeResult));
        private JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.InitializeResult> Create_InitializeResult(JsonSerializerOptions t)
        {
            var options = t;
            // When the helper reports a type info for InitializeResult, that one is used as is and
            // the object metadata below is not built. In both branches the resolver is stamped
            // afterwards.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.LanguageServer.Protocol.InitializeResult>(options, out var jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Renvilia.LanguageServer.Protocol.InitializeResult>
                {
                    // Deserialization creates the instance through the parameterless constructor
                    // and then fills it via the property setters, because no parameterized
                    // constructor is described.
                    ObjectCreator = static () => new global::Renvilia.LanguageServer.Protocol.InitializeResult(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => InitializeResultPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.InitializeResult)
                       .GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = InitializeResultSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Renvilia.LanguageServer.Protocol.InitializeResult>(options, objectInfo);
                // Clearing NumberHandling on the type leaves number handling to the options-level
                // and property-level settings.
                jsonTypeInfo.NumberHandling = null;
            }

            // OriginatingResolver records this context as the source of the type info. It is set
            // in both branches so that a converter-based result is tagged too.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// InitializeResult has a single described property, so the array holds one descriptor at
        /// index 0.
        /// </summary>
        private static JsonPropertyInfo[] InitializeResultPropInit(JsonSerializerOptions t)
        {
            var properties = new JsonPropertyInfo[1];
            var info1 = new JsonPropertyInfoValues<ServerCapabilities>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.InitializeResult),
                Converter = null,
                Getter = static obj => ((global::Renvilia.LanguageServer.Protocol.InitializeResult)obj).Capabilities,
                Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.InitializeResult)obj).Capabilities = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Capabilities",
                JsonPropertyName = "capabilities",
                AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.InitializeResult)
                      .GetProperty("Capabilities", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Renvilia.LanguageServer.Protocol.ServerCapabilities), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(t, info1);

            return properties;
        }

        /// <summary>
        /// Produces {"capabilities":...}, with the server capabilities written by their own
        /// handler. A null result becomes the null literal instead.
        /// </summary>
        private void InitializeResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Renvilia.LanguageServer.Protocol.InitializeResult value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_capabilities);
            // A null Capabilities value is passed to the nested handler, which writes what follows
            // the property name already written.
            this.ServerCapabilitiesSerializeHandler(writer, value.Capabilities);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Follows the same shape as Create_InitializeResult: a converter check first, otherwise
        /// object metadata with a parameterless constructor, lazy properties and a direct serialize
        /// handler. The resolver is stamped on both paths.
        /// </summary>
        private JsonTypeInfo<InlayHintOptions> Create_InlayHintOptions(JsonSerializerOptions t)
        {
            var options = t;
            if (!TryGetTypeInfoForRuntimeCustomConverter<InlayHintOptions>(options, out var jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<InlayHintOptions>
                {
                    ObjectCreator = static () => new InlayHintOptions(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => InlayHintOptionsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(InlayHintOptions)
                       .GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = InlayHintOptionsSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<InlayHintOptions>(options, objectInfo);
                // As with InitializeResult, the type keeps no number handling of its own and
                // defers to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] InlayHintOptionsPropInit(JsonSerializerOptions t)
        {
            var properties = new JsonPropertyInfo[1];
            // ResolveProvider is a non-nullable bool, so a JSON null for it cannot be stored and
            // fails during reading, while true and false map directly.
            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(InlayHintOptions),
                Converter = null,
                Getter = static obj => ((InlayHintOptions)obj).ResolveProvider,
                Setter = static (obj, value) => ((InlayHintOptions)obj).ResolveProvider = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ResolveProvider",
                JsonPropertyName = "resolveProvider",
                AttributeProviderFactory = static () => typeof(InlayHintOptions)
                      .GetProperty("ResolveProvider", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(t, info1);

            return properties;
        }

        /// <summary>
        /// Writes InlayHintOptions as a one-property object, or null when the instance itself is
        /// null.
        /// </summary>
        private void InlayHintOptionsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, InlayHintOptions value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The flag is always written, including when it is false, so the output is
            // {"resolveProvider":false} rather than {} for a default value.
            writer.WriteBoolean(PropName_resolveProvider, value.ResolveProvider);
            writer.WriteEndObject();
        }
    }
}
