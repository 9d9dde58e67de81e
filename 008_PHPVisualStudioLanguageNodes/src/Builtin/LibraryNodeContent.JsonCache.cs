/*
 * Supplies System.Text.Json metadata and direct writers for five shapes: the Blade CompletionItem
 * value type, arrays of it, LaravelRoute, and string-keyed dictionaries of LocalizedString or of
 * string. Each Create_ method first asks TryGetTypeInfoForRuntimeCustomConverter for a ready type
 * info. Otherwise it builds one from object or collection info values, taking the property list
 * from the matching PropInit method and the writer from the matching SerializeHandler. The writers
 * call one another directly, so nested items are written in one pass. Warning CS0108 about hiding
 * inherited members is silenced for the class body and restored after it.
 */
#pragma warning disable CS0108 // hides inherited member
namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    internal partial class LibraryNodeContentContext
    {
        /// <summary>
        /// Builds the type info for CompletionItem, or reuses one already bound to a runtime custom
        /// converter; either result is tied to this context before it is returned.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem> Create_CompletionItem(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A true result means the out value is used as it is, and none of the metadata below
            // is built; a false result means the block must fill jsonTypeInfo itself.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem> jsonTypeInfo))
            {
                // Deserialization creates an instance with the parameterless constructor and then
                // assigns each property, because no parameterized creator or constructor parameter
                // metadata is given. The attribute-provider lambda looks the constructor up by
                // reflection only when it is asked for.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem> objectInfo = new()
                {
                    ObjectCreator = static () => new global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => CompletionItemPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem).GetConstructor(global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = CompletionItemSerializeHandler
                };

                // NumberHandling is cleared so this type adds no number-handling rule of its own
                // to what the options already say.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Both paths set OriginatingResolver, so a converter-backed info is also tagged with
            // this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns the three property descriptors for CompletionItem; the lambda in
        /// Create_CompletionItem captures the options from that call and ignores its own argument.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CompletionItemPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must match the number of descriptors filled below; adding a property
            // means growing this array and adding its index.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // Unsafe.Unbox only accepts value types, so CompletionItem is a struct. The setter
            // writes through a reference into the boxed instance being populated, so the
            // assignment is not lost on a copy.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem),
                Converter = null,
                Getter = static obj => ((global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem)obj).Name,
                Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem>(obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem).GetProperty("Name", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The C# property Name maps to the JSON key "name"; the reflection lookup below needs
            // both the name and the string return type to match.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Summary follows the same pattern as Name: it is read by a cast, set through the
            // unboxed reference, and keyed "summary".
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem),
                Converter = null,
                Getter = static obj => ((global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem)obj).Summary,
                Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem>(obj).Summary = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Summary",
                JsonPropertyName = "summary",
                AttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem).GetProperty("Summary", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Stored at index 1, so the array order matches the order in which the descriptors are
            // built.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Using typeof on QualifiedName? is only legal for a nullable value type, so this
            // property is a Nullable of the QualifiedName struct and can hold no value.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Renvilia.PHP.Syntax.QualifiedName?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem),
                Converter = null,
                Getter = static obj => ((global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem)obj).Type,
                Setter = static (obj, value) => global::System.Runtime.CompilerServices.Unsafe.Unbox<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem>(obj).Type = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = "type",
                AttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem).GetProperty("Type", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(global::Renvilia.PHP.Syntax.QualifiedName?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The generic argument is spelled out here, unlike the string entries above; the call
            // is the same CreatePropertyInfo method either way.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Renvilia.PHP.Syntax.QualifiedName?>(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes one item as an object with name, summary and type, in that order. There is no
        /// null check because the value is a struct and cannot be null.
        /// </summary>
        private void CompletionItemSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem value)
        {
            writer.WriteStartObject();
            // WriteString with a null string writes a JSON null under the key, so a missing Name
            // or Summary still yields the property.
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_summary, value.Summary);
            // The key is written first and the value follows separately, because Type goes through
            // the serializer with NullableQualifiedName and not through a WriteString overload.
            writer.WritePropertyName(PropName_type);
            // When Type has no value, this emits null for the key already written, which keeps the
            // object well formed.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Type, NullableQualifiedName);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Builds the type info for CompletionItem arrays; each element is handled by the item
        /// metadata and item writer above.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem[]> Create_CompletionItemArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem[]> jsonTypeInfo))
            {
                // ObjectCreator is null because an array cannot be grown in place. CreateArrayInfo
                // builds the array itself from the elements read.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = CompletionItemArraySerializeHandler
                };

                // The element type is given as the generic argument, which ties this info to
                // CompletionItem elements.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As with the single item, the array info is tagged with this context on both paths.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a null array as JSON null and otherwise as a JSON array. For example, two items
        /// give two objects in index order, and an empty array gives [].
        /// </summary>
        private void CompletionItemArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PHP.VisualStudio.Language.Nodes.Frameworks.Blade.BladeComponentMeta.CompletionItem[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // The start and end of the array wrap the loop, so an empty array still yields a valid
            // [] rather than nothing.
            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                // Each element goes straight to the item writer, with no lookup of metadata per
                // element.
                CompletionItemSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Builds the type info for LaravelRoute, which is a reference type: its getters and
        /// setters cast rather than unbox.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute> Create_LaravelRoute(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute> jsonTypeInfo))
            {
                // A route is created with its parameterless constructor, and properties are
                // assigned afterwards from the six descriptors in LaravelRoutePropInit.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute> objectInfo = new()
                {
                    ObjectCreator = static () => new global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LaravelRoutePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute).GetConstructor(global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = LaravelRouteSerializeHandler
                };

                // The resulting info uses LaravelRouteSerializeHandler when writing and the
                // property descriptors when reading.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns six descriptors, of which FilePath, FilePosition and Parameters are marked
        /// Always ignored. Only RouteName, Description and Uri are read from or written to JSON.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LaravelRoutePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Index positions 0 to 5 follow the order of the descriptors below, ignored ones
            // included.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            // FilePath has no getter, setter or JSON name, and its ignore condition is Always, so
            // it never appears in output and is never filled from input.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FilePath",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute).GetProperty("FilePath", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // FilePosition is described as object with an attribute provider returning null, so no
            // reflection lookup happens for it; it is ignored like FilePath.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<object>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FilePosition",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => null,
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<object>(options, info1);

            // RouteName is stored under the JSON key "name", not "routeName", so input keyed
            // "name" fills this property.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute),
                Converter = null,
                Getter = static obj => ((global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute)obj).RouteName,
                Setter = static (obj, value) => ((global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute)obj).RouteName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RouteName",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute).GetProperty("RouteName", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            // Description maps to "description" with an ordinary cast-based getter and setter.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute),
                Converter = null,
                Getter = static obj => ((global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute)obj).Description,
                Setter = static (obj, value) => ((global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute)obj).Description = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = "description",
                AttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute).GetProperty("Description", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            // Uri maps to "uri". Its setter assigns the incoming value directly, just as the other
            // two mapped properties do.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute),
                Converter = null,
                Getter = static obj => ((global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute)obj).Uri,
                Setter = static (obj, value) => ((global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute)obj).Uri = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Uri",
                JsonPropertyName = "uri",
                AttributeProviderFactory = static () => typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute).GetProperty("Uri", global::System.Reflection.BindingFlags.DeclaredOnly | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            // Parameters, like FilePosition, is typed object with no reflection lookup and is
            // always ignored.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<object>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parameters",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => null,
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<object>(options, info5);

            // The array returned holds all six entries; the ignored ones are still listed so the
            // ignore rule applies to them.
            return properties;
        }

        /// <summary>
        /// Writes a route as an object with exactly three keys: name, description and uri. The
        /// three ignored properties are never touched here.
        /// </summary>
        private void LaravelRouteSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PHP.VisualStudio.Language.Nodes.Frameworks.Laravel.LaravelRoute? value)
        {
            // A null route becomes JSON null, which a CompletionItem never needs because it is a
            // struct.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The key is the name-key member and the value is RouteName; a null string is written
            // as JSON null under that key.
            writer.WriteString(PropName_name, value.RouteName);
            writer.WriteString(PropName_description, value.Description);
            writer.WriteString(PropName_uri, value.Uri);
            // Closing here leaves FilePath, FilePosition and Parameters out of the output, which
            // matches their Always ignore rule.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Builds the type info for a string-to-LocalizedString dictionary. Reading starts from an
        /// empty Dictionary made by the creator, and the library adds each entry to it.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::Renvilia.PHP.Manual.Model.LocalizedString>> Create_DictionaryStringLocalizedString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::Renvilia.PHP.Manual.Model.LocalizedString>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::Renvilia.PHP.Manual.Model.LocalizedString>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::Renvilia.PHP.Manual.Model.LocalizedString>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::Renvilia.PHP.Manual.Model.LocalizedString>(),
                    SerializeHandler = DictionaryStringLocalizedStringSerializeHandler
                };

                // CreateDictionaryInfo takes the dictionary, key and value types explicitly so
                // that the keys are read as strings and the values as LocalizedString.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::Renvilia.PHP.Manual.Model.LocalizedString>, string, global::Renvilia.PHP.Manual.Model.LocalizedString>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // The dictionary info is tagged with this context like the others.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a null dictionary as JSON null and otherwise as one object whose keys are the
        /// dictionary keys. For example, entries en and de give an object with an en property and a
        /// de property, each holding a LocalizedString.
        /// </summary>
        private void DictionaryStringLocalizedStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::Renvilia.PHP.Manual.Model.LocalizedString>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // An empty dictionary yields {}, because the object is opened and closed even when the
            // loop runs zero times.
            writer.WriteStartObject();
            // Properties are written in the dictionary's enumeration order; no sorting happens.
            foreach (global::System.Collections.Generic.KeyValuePair<string, global::Renvilia.PHP.Manual.Model.LocalizedString> entry in value)
            {
                // Dictionary keys cannot be null, so each entry always has a property name to
                // write.
                writer.WritePropertyName(entry.Key);
                // The value is written by LocalizedStringSerializeHandler straight after its key,
                // which keeps key and value paired.
                LocalizedStringSerializeHandler(writer, entry.Value);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Builds the type info for a plain string-to-string dictionary, with an empty Dictionary
        /// as the starting point for reading.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = DictionaryStringStringSerializeHandler
                };

                // The key and value types are both string, so the library reads each property as
                // one key and string pair.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a null dictionary as JSON null, otherwise one object with a string property per
        /// entry. For example, a to x and b to null gives a property a with value x and a property
        /// b with value null.
        /// </summary>
        private void DictionaryStringStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // The object is opened before the loop, so zero entries still produce {}.
            writer.WriteStartObject();
            foreach (global::System.Collections.Generic.KeyValuePair<string, string> entry in value)
            {
                // One WriteString call writes both the key and the value. A null value becomes
                // JSON null rather than an empty string.
                writer.WriteString(entry.Key, entry.Value);
            }

            // Closing the object after the loop keeps every entry inside the single object written
            // by this call.
            writer.WriteEndObject();
        }
    }
}
#pragma warning restore CS0108
