/*
 * Builds JSON property metadata for Content, Type and QualifiedName from what the reflection
 * resolver finds, and writes Content and QualifiedName values through that resolver. Each PropInit
 * method calls ReflectionPropInit for its type. That method asks the shared reflection resolver
 * for the type's properties under the given options. It then re-creates each property through
 * CreateReflectedProperty, closed over that property's runtime type. The serialize handlers use
 * the reflection resolver's metadata for this context's Options instead of the context's own.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    internal partial class LibraryNodeContentContext
    {
        /// <summary>
        /// Content, Type and QualifiedName have no carried property code; their properties are
        /// read by the reflection resolver (which honours the Json attributes) and re-created for
        /// this context.
        /// </summary>
        private static readonly DefaultJsonTypeInfoResolver s_ReflectionResolver = new DefaultJsonTypeInfoResolver();

        /// <summary>
        /// The property type is only known at run time, so the generic method is looked up once
        /// here and closed per property with MakeGenericMethod; the flags match its private static
        /// declaration.
        /// </summary>
        private static readonly MethodInfo s_CreateReflectedProperty = typeof(LibraryNodeContentContext).GetMethod(nameof(CreateReflectedProperty), BindingFlags.NonPublic | BindingFlags.Static);

        private static JsonPropertyInfo[] ContentPropInit(JsonSerializerOptions options) => ReflectionPropInit<Renvilia.PHP.Manual.Model.Content>(options);

        private static JsonPropertyInfo[] TypePropInit(JsonSerializerOptions options) => ReflectionPropInit<Renvilia.PHP.Manual.Model.Type>(options);

        private static JsonPropertyInfo[] QualifiedNamePropInit(JsonSerializerOptions options) => ReflectionPropInit<Renvilia.PHP.Syntax.QualifiedName>(options);

        /// <summary>
        /// The writer gets the reflection resolver's type info bound to this context's Options, so
        /// the value is written with the reflected contract under the same options.
        /// </summary>
        private void ContentSerializeHandler(Utf8JsonWriter writer, Renvilia.PHP.Manual.Model.Content value)
            => JsonSerializer.Serialize(writer, value, (JsonTypeInfo<Renvilia.PHP.Manual.Model.Content>)s_ReflectionResolver.GetTypeInfo(typeof(Renvilia.PHP.Manual.Model.Content), Options));

        private void QualifiedNameSerializeHandler(Utf8JsonWriter writer, Renvilia.PHP.Syntax.QualifiedName value)
            => JsonSerializer.Serialize(writer, value, (JsonTypeInfo<Renvilia.PHP.Syntax.QualifiedName>)s_ReflectionResolver.GetTypeInfo(typeof(Renvilia.PHP.Syntax.QualifiedName), Options));

        private static JsonPropertyInfo[] ReflectionPropInit<T>(JsonSerializerOptions options)
        {
            // The property list already reflects the type's Json attributes under these options,
            // so names, converters and handling are taken from it.
            var source = s_ReflectionResolver.GetTypeInfo(typeof(T), options).Properties;
            // The result has one entry per reflected property, in the same order.
            var result = new JsonPropertyInfo[source.Count];
            for (int i = 0; i < result.Length; i++)
            {
                // The method is static, so the target is null; the argument array must match its
                // (options, property) parameters.
                result[i] = (JsonPropertyInfo)s_CreateReflectedProperty.MakeGenericMethod(source[i].PropertyType).Invoke(null, new object[] { options, source[i] });
            }

            return result;
        }

        /// <summary>
        /// Copies one reflected property into property values typed with TProperty. The converter
        /// is kept only when it is a JsonConverter of exactly TProperty; otherwise it is null.
        /// IsPublic, IsVirtual, IgnoreCondition and HasJsonInclude are set to fixed values rather
        /// than copied. PropertyName is the CLR member name, falling back to the JSON name;
        /// JsonPropertyName keeps the name the resolver computed.
        /// </summary>
        private static JsonPropertyInfo CreateReflectedProperty<TProperty>(JsonSerializerOptions options, JsonPropertyInfo property)
        {
            // A missing or non-member attribute provider leaves member null, so DeclaringType
            // becomes null and PropertyName falls back to the JSON name.
            var member = property.AttributeProvider as MemberInfo;
            // The accessors are read into locals so the lambdas below capture those delegates
            // rather than the property object. A null setter stays null, leaving the property
            // read-only.
            var get = property.Get;
            var set = property.Set;
            return JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<TProperty>
            {
                IsProperty = member is PropertyInfo,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = member?.DeclaringType,
                Converter = property.CustomConverter as JsonConverter<TProperty>,
                Getter = get != null ? obj => (TProperty)get(obj) : null,
                Setter = set != null ? (obj, value) => set(obj, value) : null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = property.IsExtensionData,
                NumberHandling = property.NumberHandling,
                PropertyName = member?.Name ?? property.Name,
                JsonPropertyName = property.Name,
                AttributeProviderFactory = () => property.AttributeProvider,
            });
        }
    }
}
