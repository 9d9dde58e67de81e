/*
 * Supplies System.Text.Json source-generated metadata and fast-path writers for some manual model
 * types, inside the serializer context that also registers library content, stubs, Laravel routes
 * and Blade component metadata. For ServiceDefinition and Type, a Create_ method first asks the
 * options for a runtime custom converter. If none is found, it builds object metadata from a
 * parameterless constructor, a lazily run property initializer and a serialize handler. Either way
 * it marks this context as the resolver that produced the info. The property metadata maps each
 * CLR property to a short JSON name, while the serialize handlers write the same members directly
 * to a Utf8JsonWriter without consulting that metadata.
 */
namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    using JsonPropertyInfo = System.Text.Json.Serialization.Metadata.JsonPropertyInfo;

    [JsonSerializable(typeof(LibraryNodeContent))]
    [JsonSerializable(typeof(Renvilia.PHP.Manual.Model.Content))]
    [JsonSerializable(typeof(IList<StubId>))]
    [JsonSerializable(typeof(IList<StubContent>))]
    [JsonSerializable(typeof(List<Language.Nodes.Frameworks.Laravel.LaravelRoute>))]
    [JsonSerializable(typeof(List<Language.Nodes.Frameworks.Blade.BladeComponentMeta>))]
    internal partial class LibraryNodeContentContext : JsonSerializerContext
    {
        /// <summary>
        /// Fast-path writer for a class alias. A null reference becomes a JSON null; otherwise it
        /// writes a two-member object holding Alias and then ClassName, under encoded property
        /// names cached on the context.
        /// </summary>
        private void ClassAliasSerializeHandler(Utf8JsonWriter writer, global::Renvilia.Php.Manual.Model.Specialized.ClassAlias? value)
        {
            if (value == null)
            {
                // The early return after the null literal matters because starting an object here
                // would leave the writer with an unbalanced, invalid JSON structure.
                writer.WriteNullValue();
                return;
            }

            // The members go out in a fixed order, and the names come from cached encoded values
            // instead of being escaped again on every call.
            writer.WriteStartObject();
            writer.WriteString(PropName_a, value.Alias);
            writer.WriteString(PropName_c, value.ClassName);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Builds the ServiceDefinition type info that this context hands out. The options passed
        /// in are used both for the converter check and, later, by the property initializer, so
        /// they must be the options the info is meant for.
        /// </summary>
        private JsonTypeInfo<global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition> Create_ServiceDefinition(JsonSerializerOptions options)
        {
            // If the options carry a converter for ServiceDefinition, the info from that converter
            // is used as is, and none of the generated creator, property or handler metadata below
            // is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition>(options, out JsonTypeInfo<global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition> objectInfo))
            {
                JsonObjectInfoValues<global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition> objectInfo2 = new JsonObjectInfoValues<global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition>
                {
                    // Deserialization creates an empty instance through the parameterless
                    // constructor and then assigns the three properties through their setters; no
                    // constructor parameters are bound.
                    ObjectCreator = static () => new global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => ServiceDefinitionPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null),
                    SerializeHandler = ServiceDefinitionSerializeHandler
                };
                objectInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo2);
                // A null NumberHandling leaves number handling to the options, which has no
                // visible effect here because every mapped member is a string.
                objectInfo.NumberHandling = null;
            }
            // This runs on both branches, so even converter-supplied info reports this context as
            // its origin.
            objectInfo.OriginatingResolver = this;
            return objectInfo;
        }

        /// <summary>
        /// Describes the three string properties of ServiceDefinition, each with a getter and
        /// setter that cast the boxed instance. For example, an instance with ServiceName,
        /// ServiceClass and ServiceAliasTarget set is read and written under the JSON names n, c
        /// and a respectively.
        /// </summary>
        private static JsonPropertyInfo[] ServiceDefinitionPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] result = new JsonPropertyInfo[3]
            {
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition),
                    Converter = null,
                    Getter = (object obj) => ((global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition)obj).ServiceName,
                    Setter = delegate(object obj, string? value)
                    {
                        ((global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition)obj).ServiceName = value;
                    },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ServiceName",
                    JsonPropertyName = "n",
                    AttributeProviderFactory = static () => typeof(global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition).GetProperty("ServiceName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition),
                    Converter = null,
                    Getter = (object obj) => ((global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition)obj).ServiceClass,
                    Setter = delegate(object obj, string? value)
                    {
                        ((global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition)obj).ServiceClass = value;
                    },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ServiceClass",
                    JsonPropertyName = "c",
                    AttributeProviderFactory = static () => typeof(global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition).GetProperty("ServiceClass", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition),
                    Converter = null,
                    Getter = (object obj) => ((global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition)obj).ServiceAliasTarget,
                    Setter = delegate(object obj, string? value)
                    {
                        ((global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition)obj).ServiceAliasTarget = value;
                    },
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ServiceAliasTarget",
                    JsonPropertyName = "a",
                    AttributeProviderFactory = static () => typeof(global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition).GetProperty("ServiceAliasTarget", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
                })
            };
            // All three entries are marked non-nullable for getting and setting. This only changes
            // behaviour when the options ask the serializer to respect nullable annotations; in
            // that case a null value for any of these properties is rejected instead of written or
            // assigned.
            result[0].IsGetNullable = false;
            result[0].IsSetNullable = false;
            result[1].IsGetNullable = false;
            result[1].IsSetNullable = false;
            result[2].IsGetNullable = false;
            result[2].IsSetNullable = false;
            return result;
        }

        /// <summary>
        /// Fast-path writer that emits the members directly rather than through the property
        /// metadata above. Any change to the member set or the JSON names must therefore be made
        /// both here and in ServiceDefinitionPropInit, or the two paths will produce different
        /// JSON.
        /// </summary>
        private void ServiceDefinitionSerializeHandler(Utf8JsonWriter writer, global::Renvilia.Php.Manual.Model.Specialized.ServiceDefinition? value)
        {
            // A null instance is written as a JSON null literal, mirroring the class alias writer,
            // so a null entry inside a collection stays null rather than becoming an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Name, class and alias target are written in that order within a single object.
            // Readers that match members by name do not depend on this order.
            writer.WriteStartObject();
            writer.WriteString(PropName_n, value.ServiceName);
            writer.WriteString(PropName_c, value.ServiceClass);
            writer.WriteString(PropName_a, value.ServiceAliasTarget);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Applies the same pattern to the manual Type model: converter-supplied info when the
        /// options have one, otherwise metadata built from the parameterless constructor,
        /// TypePropInit and TypeSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::Renvilia.PHP.Manual.Model.Type> Create_Type(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.PHP.Manual.Model.Type>(options, out JsonTypeInfo<global::Renvilia.PHP.Manual.Model.Type> objectInfo))
            {
                JsonObjectInfoValues<global::Renvilia.PHP.Manual.Model.Type> objectInfo2 = new JsonObjectInfoValues<global::Renvilia.PHP.Manual.Model.Type>
                {
                    ObjectCreator = static () => new global::Renvilia.PHP.Manual.Model.Type(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => TypePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Manual.Model.Type).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null),
                    SerializeHandler = TypeSerializeHandler
                };
                objectInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo2);
                objectInfo.NumberHandling = null;
            }
            // As in Create_ServiceDefinition, the resolver is set after both branches so every
            // returned info points back to this context.
            objectInfo.OriginatingResolver = this;
            return objectInfo;
        }
    }
}
