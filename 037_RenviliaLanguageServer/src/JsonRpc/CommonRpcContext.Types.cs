/*
 * Supplies System.Text.Json serialization metadata and direct write routines for a handful of
 * protocol payload types, all as members of the partial CommonRpcContext. Each Create_ method
 * first lets a runtime converter from the options take over, and otherwise builds object or array
 * metadata that points at a property initializer and a serialize handler. The serialize handlers
 * write JSON straight to a Utf8JsonWriter and call each other for nested values:
 * ConfigurationParams calls the ConfigurationItem array handler, which calls the single-item
 * handler. Every Create_ result gets this context as its originating resolver.
 */
namespace Renvilia.LanguageServer.JsonRpc;

using global::System;
using global::System.CodeDom.Compiler;
using global::System.Collections.Generic;
using global::System.Reflection;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;
using Renvilia.LanguageServer.Protocol;

public partial class CommonRpcContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// On first read, asks Options for the TelemetryParams metadata, casts it to the generic form
    /// and stores it in _TelemetryParams, so later reads return the stored instance without another
    /// lookup.
    /// </summary>
    public JsonTypeInfo<Protocol.Renvilia.TelemetryParams> TelemetryParams { get => _TelemetryParams ?? (_TelemetryParams = (JsonTypeInfo<Protocol.Renvilia.TelemetryParams>)Options.GetTypeInfo(typeof(Protocol.Renvilia.TelemetryParams))); }

    /// <summary>
    /// Builds TelemetryParams metadata from the TelemetryParamsPropInit property list and the
    /// TelemetryParamsSerializeHandler write routine.
    /// </summary>
    private JsonTypeInfo<Protocol.Renvilia.TelemetryParams> Create_TelemetryParams(JsonSerializerOptions options)
    {
        // When the options carry a converter for this type, the helper returns metadata built
        // around that converter, and the object metadata below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Protocol.Renvilia.TelemetryParams>(options, out JsonTypeInfo<Protocol.Renvilia.TelemetryParams> jsonTypeInfo))
        {
            // Both creators are null, so no constructor is registered for building TelemetryParams
            // while reading.
            JsonObjectInfoValues<Protocol.Renvilia.TelemetryParams> objectInfo = new JsonObjectInfoValues<Protocol.Renvilia.TelemetryParams>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => TelemetryParamsPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = TelemetryParamsSerializeHandler
            };

            // PropertyMetadataInitializer is a lambda, so TelemetryParamsPropInit runs only when
            // the property list is first requested, not here.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Null means this type adds no number handling of its own on top of the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both branches, so metadata from a runtime converter also reports this context as
        // its source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes CompletionOptions as a JSON object, or a bare JSON null when the value itself is
    /// null.
    /// </summary>
    private void CompletionOptionsSerializeHandler(Utf8JsonWriter writer, CompletionOptions? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Properties are written in this order: triggerCharacters, completionItem, then
        // resolveProvider. All are always written, even when they are null.
        writer.WriteStartObject();
        // TriggerCharacters goes through CharArraySerializeHandler, and CompletionItem through
        // CompletionItemOptionsSerializeHandler; those handlers decide how the nested values look.
        writer.WritePropertyName(PropName_triggerCharacters);
        CharArraySerializeHandler(writer, value.TriggerCharacters);
        writer.WritePropertyName(PropName_completionItem);
        CompletionItemOptionsSerializeHandler(writer, value.CompletionItem);
        // The key here is a string literal, not a PropName_ member. It should stay equal to the
        // JsonPropertyName "resolveProvider" given in CompletionOptionsPropInit.
        writer.WriteBoolean("resolveProvider", value.ResolveProvider);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Gives the serializer one property descriptor per CompletionOptions member, in slots 0 to 2,
    /// with explicit camel-case JSON names.
    /// </summary>
    private static JsonPropertyInfo[] CompletionOptionsPropInit(JsonSerializerOptions options)
    {
        // The array length must match the number of descriptors filled in below; an unfilled slot
        // would stay null.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

        var info0 = new JsonPropertyInfoValues<char[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(CompletionOptions),
            Converter = null,
            Getter = static obj => ((CompletionOptions)obj).TriggerCharacters,
            Setter = static (obj, value) => ((CompletionOptions)obj).TriggerCharacters = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TriggerCharacters",
            JsonPropertyName = "triggerCharacters",
            AttributeProviderFactory = static () => typeof(CompletionOptions).GetProperty("TriggerCharacters", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
        };

        // Each descriptor is created against the same options that were passed to the type
        // metadata.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        var info1 = new JsonPropertyInfoValues<CompletionItemOptions>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(CompletionOptions),
            Converter = null,
            Getter = static obj => ((CompletionOptions)obj).CompletionItem,
            Setter = static (obj, value) => ((CompletionOptions)obj).CompletionItem = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CompletionItem",
            JsonPropertyName = "completionItem",
            AttributeProviderFactory = static () => typeof(CompletionOptions).GetProperty("CompletionItem", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!,
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        // ResolveProvider is a field, not a property, which is why IsProperty is false and the
        // attribute lookup below uses GetField.
        var info2 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = false,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(CompletionOptions),
            Converter = null,
            Getter = static obj => ((CompletionOptions)obj).ResolveProvider,
            Setter = static (obj, value) => ((CompletionOptions)obj).ResolveProvider = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ResolveProvider",
            JsonPropertyName = "resolveProvider",
            AttributeProviderFactory = static () => typeof(CompletionOptions).GetField("ResolveProvider", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!,
        };

        // The setter is only used when a CompletionOptions instance is read, and the getter when
        // the serializer goes through this metadata instead of the handler.
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        return properties;
    }
    /// <summary>
    /// Same pattern as Create_TelemetryParams, but a public parameterless constructor is
    /// registered, so ConfigurationItem can be created while reading.
    /// </summary>
    private JsonTypeInfo<Protocol.ConfigurationItem> Create_ConfigurationItem(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Protocol.ConfigurationItem>(options, out JsonTypeInfo<Protocol.ConfigurationItem> jsonTypeInfo))
        {
            // ConstructorAttributeProviderFactory looks up that same parameterless constructor by
            // reflection, but only when attribute data is asked for.
            JsonObjectInfoValues<Protocol.ConfigurationItem> objectInfo = new JsonObjectInfoValues<Protocol.ConfigurationItem>
            {
                ObjectCreator = static () => new Protocol.ConfigurationItem(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => ConfigurationItemPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(Protocol.ConfigurationItem).GetConstructor(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes),
                SerializeHandler = ConfigurationItemSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes scopeUri only when it is set, but always writes section. For example, a null scopeUri
    /// with section "editor" gives one key, the PropName_section key, with value "editor".
    /// </summary>
    private void ConfigurationItemSerializeHandler(Utf8JsonWriter writer, Protocol.ConfigurationItem? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Reads the value once into a local and tests it there, which keeps the write step in line
        // with the WhenWritingNull rule in ConfigurationItemPropInit.
        string? ScopeUri_raw = value.scopeUri;
        if (ScopeUri_raw != null)
        {
            writer.WriteString(PropName_scopeUri, ScopeUri_raw);
        }

        // No null test here: if section is null, Utf8JsonWriter.WriteString writes the key with a
        // JSON null value.
        writer.WriteString(PropName_section, value.section);
        writer.WriteEndObject();
    }

    /// <summary>
    /// JsonPropertyName is null for both entries, so the JSON names come from the lowercase
    /// PropertyName values.
    /// </summary>
    private static JsonPropertyInfo[] ConfigurationItemPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

        // WhenWritingNull drops scopeUri from output whenever it is null, which matches the check
        // in the handler.
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Protocol.ConfigurationItem),
            Converter = null,
            Getter = static obj => ((Protocol.ConfigurationItem)obj).scopeUri,
            Setter = static (obj, value) => ((Protocol.ConfigurationItem)obj).scopeUri = value,
            IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "scopeUri",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Protocol.ConfigurationItem).GetProperty("scopeUri", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        // IgnoreCondition is null, so section is written even when it is null.
        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Protocol.ConfigurationItem),
            Converter = null,
            Getter = static obj => ((Protocol.ConfigurationItem)obj).section,
            Setter = static (obj, value) => ((Protocol.ConfigurationItem)obj).section = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "section",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Protocol.ConfigurationItem).GetProperty("section", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        return properties;
    }
    /// <summary>
    /// Array metadata for ConfigurationItem[]. ObjectCreator stays null, because an array is filled
    /// in by the serializer and not created through a parameterless constructor.
    /// </summary>
    private JsonTypeInfo<Protocol.ConfigurationItem[]> Create_ConfigurationItemArray(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Protocol.ConfigurationItem[]>(options, out JsonTypeInfo<Protocol.ConfigurationItem[]> jsonTypeInfo))
        {
            // Element metadata is not named here; CreateArrayInfo resolves it through the options.
            JsonCollectionInfoValues<Protocol.ConfigurationItem[]> collectionInfo = new JsonCollectionInfoValues<Protocol.ConfigurationItem[]>
            {
                ObjectCreator = null,
                SerializeHandler = ConfigurationItemArraySerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes the array elements in index order. A null array becomes JSON null, an empty one
    /// becomes [], and two items become a two-object array. A null element is written as null by
    /// the item handler.
    /// </summary>
    private void ConfigurationItemArraySerializeHandler(Utf8JsonWriter writer, Protocol.ConfigurationItem[]? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        // Each element goes through ConfigurationItemSerializeHandler directly, so the scopeUri
        // omission rule also holds inside arrays.
        for (int i = 0; i < value.Length; i++)
        {
            ConfigurationItemSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Same pattern again, with a public parameterless constructor registered for
    /// ConfigurationParams.
    /// </summary>
    private JsonTypeInfo<Protocol.ConfigurationParams> Create_ConfigurationParams(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<Protocol.ConfigurationParams>(options, out JsonTypeInfo<Protocol.ConfigurationParams> jsonTypeInfo))
        {
            JsonObjectInfoValues<Protocol.ConfigurationParams> objectInfo = new JsonObjectInfoValues<Protocol.ConfigurationParams>
            {
                ObjectCreator = static () => new Protocol.ConfigurationParams(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => ConfigurationParamsPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(Protocol.ConfigurationParams).GetConstructor(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes),
                SerializeHandler = ConfigurationParamsSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes an object with a single key. Its value is whatever the array handler produces for
    /// items, so a null items is written as the key followed by JSON null, not left out.
    /// </summary>
    private void ConfigurationParamsSerializeHandler(Utf8JsonWriter writer, Protocol.ConfigurationParams? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The key comes from PropName_items, while the metadata in ConfigurationParamsPropInit
        // takes its name from PropertyName "items". The two should stay in agreement.
        writer.WritePropertyName(PropName_items);
        ConfigurationItemArraySerializeHandler(writer, value.items);
        writer.WriteEndObject();
    }

    /// <summary>
    /// A single descriptor, for items. It has no ignore condition, which matches the handler always
    /// writing the key.
    /// </summary>
    private static JsonPropertyInfo[] ConfigurationParamsPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

        // The element type here must match Create_ConfigurationItemArray, so that the serializer
        // can find the array metadata for this property.
        var info0 = new JsonPropertyInfoValues<Protocol.ConfigurationItem[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(Protocol.ConfigurationParams),
            Converter = null,
            Getter = static obj => ((Protocol.ConfigurationParams)obj).items,
            Setter = static (obj, value) => ((Protocol.ConfigurationParams)obj).items = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "items",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(Protocol.ConfigurationParams).GetProperty("items", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
        };

        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        return properties;
    }
}
