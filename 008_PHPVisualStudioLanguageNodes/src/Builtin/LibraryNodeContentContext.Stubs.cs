/*
 * Supplies System.Text.Json metadata and fast-path writers for the stub and Blade component types,
 * as part of a serializer context that also covers library node content, manual content, stub
 * lists and Laravel route lists. Each Create_ method first defers to any runtime custom converter
 * in the options; otherwise it builds object metadata whose property list comes from a matching
 * PropInit method and whose writes go through a matching SerializeHandler. StubContent's writer
 * nests StubIdSerializeHandler, so the two handlers must keep the same property layout the
 * metadata describes. Every returned type info is stamped with this context as its resolver.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Type = System.Type;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Renvilia.PHP.Manual.Model;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;

#nullable disable annotations

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PHP.VisualStudio.Language.Nodes.Builtin.LibraryNodeContent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Renvilia.PHP.Manual.Model.Content))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IList<global::PHP.VisualStudio.Language.Nodes.Builtin.StubId>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.IList<global::PHP.VisualStudio.Language.Nodes.Builtin.StubContent>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute>))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta>))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    internal partial class LibraryNodeContentContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes one StubContent as a JSON object with a "stub" object and a "content" string, for
        /// example {"stub":{"name":…,"version":…},"content":…}, without going through converters or
        /// metadata lookups.
        /// </summary>
        private void StubContentSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PHP.VisualStudio.Language.Nodes.Builtin.StubContent value)
        {
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_stub);
            // The stub is passed straight to the StubId writer instead of being resolved through a
            // converter, so a custom StubId converter in the options does not affect this nested
            // write.
            global::PHP.VisualStudio.Language.Nodes.Builtin.StubId tempValue;
            tempValue = value.stub;
            this.StubIdSerializeHandler(writer, tempValue);
            // WriteString emits JSON null when the string is null, so an absent content still
            // produces a valid "content" entry.
            writer.WriteString(PropName_content, (string)value.content);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Builds the metadata the serializer uses for StubId, both for reading and as the entry
        /// point for writing.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Builtin.StubId> Create_StubId(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options hold a converter that handles StubId, that converter's type info is
            // used and the object metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PHP.VisualStudio.Language.Nodes.Builtin.StubId>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Builtin.StubId> jsonTypeInfo))
            {
                // The parameterless constructor lets the reader create an empty StubId and then
                // fill its properties one by one through the setters.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PHP.VisualStudio.Language.Nodes.Builtin.StubId> objectInfo = new()
                {
                    ObjectCreator = static () => new global::PHP.VisualStudio.Language.Nodes.Builtin.StubId(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => StubIdPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Builtin.StubId).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = StubIdSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PHP.VisualStudio.Language.Nodes.Builtin.StubId>(options, objectInfo);
                // No type-level number handling is set, so numbers follow whatever the options
                // specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set in both branches so the type info reports this context as its source, even when
            // it came from a runtime converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes StubId's two string properties, name and version, in the order the reader and
        /// the metadata-based writer use.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] StubIdPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Builtin.StubId),
                Converter = null,
                Getter = static obj => ((global::PHP.VisualStudio.Language.Nodes.Builtin.StubId)obj).name,
                Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::PHP.VisualStudio.Language.Nodes.Builtin.StubId>(obj).name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Builtin.StubId).GetProperty("name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Builtin.StubId),
                Converter = null,
                Getter = static obj => ((global::PHP.VisualStudio.Language.Nodes.Builtin.StubId)obj).version,
                Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::PHP.VisualStudio.Language.Nodes.Builtin.StubId>(obj).version = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Builtin.StubId).GetProperty("version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };
            // Index 1 keeps version after name; the fast writer below uses the same order.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            return properties;
        }

        /// <summary>
        /// Writes a StubId as {"name":…,"version":…}, each written as JSON null when the string is
        /// null; this layout must match the two entries in StubIdPropInit.
        /// </summary>
        private void StubIdSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PHP.VisualStudio.Language.Nodes.Builtin.StubId value)
        {
            writer.WriteStartObject();
            writer.WriteString(PropName_name, value.name);
            writer.WriteString(PropName_version, value.version);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Same pattern as Create_StubId for BladeComponentMeta: a runtime converter wins,
        /// otherwise object metadata is built from BladeComponentMetaPropInit and
        /// BladeComponentMetaSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta> Create_BladeComponentMeta(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for BladeComponentMeta in the options replaces the object metadata
            // entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta> objectInfo = new()
                {
                    ObjectCreator = static () => new global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => BladeComponentMetaPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = BladeComponentMetaSerializeHandler
                };

                // CreateObjectInfo combines the creator, lazy property list and fast writer into
                // one type info tied to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the resolver that produced the type info, in both the
            // converter and the metadata case.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
