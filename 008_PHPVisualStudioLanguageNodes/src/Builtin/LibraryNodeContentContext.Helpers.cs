/*
 * Writes the library content model to JSON through the low-level Utf8JsonWriter, and builds
 * System.Text.Json metadata for types that are serialized by a converter. The property names are
 * encoded once into static fields and shared by every handler. Each collection handler writes JSON
 * null for a null collection, otherwise an array whose elements go through the element's own
 * handler, so handlers nest as the object graph does. The metadata properties build their
 * JsonTypeInfo on first read and cache it in instance fields. The runtime-converter lookup picks
 * the first converter registered in the options that can handle the type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    // What the JSON source generator adds to a context besides the per-type code kept in the other parts:
    // property names, the runtime-converter lookup and the serializers of collections.
    internal partial class LibraryNodeContentContext
    {
        /// <summary>
        /// Encoding each key once lets the handlers pass it to the writer without escaping it again
        /// on every write. The encoded string is the exact key in the output, so changing any of
        /// these changes the serialized format.
        /// </summary>
        private static readonly JsonEncodedText PropName_Attributes = JsonEncodedText.Encode("Attributes");
        private static readonly JsonEncodedText PropName_IsCallName = JsonEncodedText.Encode("IsCallName");
        private static readonly JsonEncodedText PropName_IsCallStaticName = JsonEncodedText.Encode("IsCallStaticName");
        private static readonly JsonEncodedText PropName_IsCloneName = JsonEncodedText.Encode("IsCloneName");
        private static readonly JsonEncodedText PropName_IsConstructName = JsonEncodedText.Encode("IsConstructName");
        private static readonly JsonEncodedText PropName_IsDestructName = JsonEncodedText.Encode("IsDestructName");
        private static readonly JsonEncodedText PropName_IsGenerated = JsonEncodedText.Encode("IsGenerated");
        private static readonly JsonEncodedText PropName_IsParentClassName = JsonEncodedText.Encode("IsParentClassName");
        private static readonly JsonEncodedText PropName_IsReservedClassName = JsonEncodedText.Encode("IsReservedClassName");
        private static readonly JsonEncodedText PropName_IsSelfClassName = JsonEncodedText.Encode("IsSelfClassName");
        private static readonly JsonEncodedText PropName_IsStaticClassName = JsonEncodedText.Encode("IsStaticClassName");
        private static readonly JsonEncodedText PropName_IsToStringName = JsonEncodedText.Encode("IsToStringName");
        private static readonly JsonEncodedText PropName_Value = JsonEncodedText.Encode("Value");
        private static readonly JsonEncodedText PropName_a = JsonEncodedText.Encode("a");
        private static readonly JsonEncodedText PropName_an = JsonEncodedText.Encode("an");
        private static readonly JsonEncodedText PropName_b = JsonEncodedText.Encode("b");
        private static readonly JsonEncodedText PropName_c = JsonEncodedText.Encode("c");
        private static readonly JsonEncodedText PropName_className = JsonEncodedText.Encode("className");
        private static readonly JsonEncodedText PropName_content = JsonEncodedText.Encode("content");
        private static readonly JsonEncodedText PropName_d = JsonEncodedText.Encode("d");
        private static readonly JsonEncodedText PropName_description = JsonEncodedText.Encode("description");
        private static readonly JsonEncodedText PropName_e = JsonEncodedText.Encode("e");
        private static readonly JsonEncodedText PropName_fa = JsonEncodedText.Encode("fa");
        private static readonly JsonEncodedText PropName_h = JsonEncodedText.Encode("h");
        private static readonly JsonEncodedText PropName_i = JsonEncodedText.Encode("i");
        private static readonly JsonEncodedText PropName_k = JsonEncodedText.Encode("k");
        private static readonly JsonEncodedText PropName_m = JsonEncodedText.Encode("m");
        private static readonly JsonEncodedText PropName_mx = JsonEncodedText.Encode("mx");
        private static readonly JsonEncodedText PropName_n = JsonEncodedText.Encode("n");
        private static readonly JsonEncodedText PropName_name = JsonEncodedText.Encode("name");
        private static readonly JsonEncodedText PropName_namespace = JsonEncodedText.Encode("namespace");
        private static readonly JsonEncodedText PropName_p = JsonEncodedText.Encode("p");
        private static readonly JsonEncodedText PropName_r = JsonEncodedText.Encode("r");
        private static readonly JsonEncodedText PropName_rawname = JsonEncodedText.Encode("rawname");
        private static readonly JsonEncodedText PropName_route = JsonEncodedText.Encode("route");
        private static readonly JsonEncodedText PropName_see = JsonEncodedText.Encode("see");
        private static readonly JsonEncodedText PropName_stub = JsonEncodedText.Encode("stub");
        private static readonly JsonEncodedText PropName_summary = JsonEncodedText.Encode("summary");
        private static readonly JsonEncodedText PropName_t = JsonEncodedText.Encode("t");
        private static readonly JsonEncodedText PropName_ta = JsonEncodedText.Encode("ta");
        private static readonly JsonEncodedText PropName_td = JsonEncodedText.Encode("td");
        private static readonly JsonEncodedText PropName_throws = JsonEncodedText.Encode("throws");
        private static readonly JsonEncodedText PropName_type = JsonEncodedText.Encode("type");
        private static readonly JsonEncodedText PropName_types = JsonEncodedText.Encode("types");
        private static readonly JsonEncodedText PropName_u = JsonEncodedText.Encode("u");
        private static readonly JsonEncodedText PropName_uri = JsonEncodedText.Encode("uri");
        private static readonly JsonEncodedText PropName_v = JsonEncodedText.Encode("v");
        private static readonly JsonEncodedText PropName_version = JsonEncodedText.Encode("version");

        /// <summary>
        /// Cached metadata, one field per type; each stays null until its property first builds it,
        /// and that object is then reused.
        /// </summary>
        private JsonTypeInfo<Content> _Content;
        private JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.BladeComponentType> _BladeComponentType;
        private JsonTypeInfo<MemberAttributes> _MemberAttributes;
        private JsonTypeInfo<QualifiedName?> _NullableQualifiedName;

        /// <summary>
        /// Built on first access from the enum converter that the options supply, then returned
        /// from the field on every later read of this context instance.
        /// </summary>
        public JsonTypeInfo<MemberAttributes> MemberAttributes
            => _MemberAttributes ??= JsonMetadataServices.CreateValueInfo<MemberAttributes>(Options, JsonMetadataServices.GetEnumConverter<MemberAttributes>(Options));

        /// <summary>
        /// GetNullableConverter wraps the converter of the underlying QualifiedName, so a value
        /// without content is written as JSON null and any other value uses that converter.
        /// </summary>
        public JsonTypeInfo<QualifiedName?> NullableQualifiedName
            => _NullableQualifiedName ??= JsonMetadataServices.CreateValueInfo<QualifiedName?>(Options, JsonMetadataServices.GetNullableConverter<QualifiedName>(Options));

        /// <summary>
        /// Gets the metadata of <typeparamref name="T"/> from a converter the options have for it, if any.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<T>(JsonSerializerOptions options, out JsonTypeInfo<T> jsonTypeInfo)
        {
            // A null converter means no registered converter claims T, and the caller then falls
            // back to other metadata.
            var converter = GetRuntimeConverterForType(typeof(T), options);
            if (converter != null)
            {
                // The created metadata hands the whole value to the converter, with no
                // per-property metadata.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<T>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static JsonConverter GetRuntimeConverterForType(System.Type type, JsonSerializerOptions options)
        {
            // Converters are tried in registration order, so an earlier converter that accepts the
            // type wins over a later one, and null entries in the list are skipped.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                var converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    // A factory is not itself the converter for the type, so it is asked to create
                    // the concrete converter for this type and options.
                    return converter is JsonConverterFactory factory ? factory.CreateConverter(type, options) : converter;
                }
            }

            return null;
        }

        private void StringArraySerializeHandler(Utf8JsonWriter writer, string[] value)
        {
            // Writing null rather than an empty array keeps a missing array distinct from one with
            // no items, which comes out as [].
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // WriteStringValue writes a null item as JSON null, so array positions match the
            // source array.
            foreach (var item in value)
            {
                writer.WriteStringValue(item);
            }

            writer.WriteEndArray();
        }

        private void ListFunctionSerializeHandler(Utf8JsonWriter writer, List<Function> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (var item in value)
            {
                // Each element is written by the element handler, which decides what a null
                // element produces.
                FunctionSerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        private void ListConstantOrPropertySerializeHandler(Utf8JsonWriter writer, List<ConstantOrProperty> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // An empty list yields [] and a null list yields null, as with the other collection
            // handlers.
            writer.WriteStartArray();
            foreach (var item in value)
            {
                ConstantOrPropertySerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// A localized string is an object of language code to text.
        /// </summary>
        private void LocalizedStringSerializeHandler(Utf8JsonWriter writer, LocalizedString value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Each pair becomes one property in enumeration order; a pair with key k and text t is
            // written as "k":"t", and an empty localized string gives {}.
            writer.WriteStartObject();
            foreach (var pair in value)
            {
                writer.WriteString(pair.Key, pair.Value);
            }

            writer.WriteEndObject();
        }

        private void FunctionParameterArraySerializeHandler(Utf8JsonWriter writer, FunctionParameter[] value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (var p in value)
            {
                // A null parameter is kept as JSON null instead of being dropped, so each index
                // still lines up with its parameter.
                if (p is null)
                {
                    writer.WriteNullValue();
                    continue;
                }

                writer.WriteStartObject();
                // The keys are written in a fixed order; WriteString writes a null Name, Type,
                // TypeHint or InitialValue as a JSON null value.
                writer.WriteString(PropName_n, p.Name);
                // The nested handler writes only a value (null or an object), so the key must be
                // written first or the writer would be left with a value and no property name.
                writer.WritePropertyName(PropName_d);
                LocalizedStringSerializeHandler(writer, p.Summary);
                writer.WriteString(PropName_t, p.Type);
                writer.WriteString(PropName_h, p.TypeHint);
                writer.WriteBoolean(PropName_r, p.IsByRef);
                // The variadic flag's key is declared after this method, which is fine: static
                // readonly fields are initialized before any instance method can run.
                writer.WriteBoolean(s_PropName_variadic, p.IsVariadic);
                writer.WriteString(PropName_v, p.InitialValue);
                writer.WritePropertyName(PropName_an);
                // Annotations are written by the string-array handler, so a null array comes out
                // as null and an empty one as [].
                StringArraySerializeHandler(writer, p.Annotations);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// This key is used only by the parameter handler above.
        /// </summary>
        private static readonly JsonEncodedText s_PropName_variadic = JsonEncodedText.Encode("...");

        private void CompatibilityInfoSerializeHandler(Utf8JsonWriter writer, CompatibilityInfo value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Four string properties are written in a fixed order; any null property value is
            // written as JSON null and is not omitted.
            writer.WriteStartObject();
            writer.WriteString(PropName_d, value.DeprecatedFrom);
            writer.WriteString(PropName_a, value.AvailableVersionRange);
            writer.WriteString(PropName_m, value.Message);
            writer.WriteString(PropName_r, value.Replacement);
            writer.WriteEndObject();
        }
    }
}
