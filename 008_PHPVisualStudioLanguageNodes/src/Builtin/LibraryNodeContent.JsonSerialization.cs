/*
 * Supplies System.Text.Json metadata for ConstantOrProperty and Content, so these types are read
 * and written through precomputed accessors with short JSON keys. ConstantOrPropertyPropInit
 * builds the per-property descriptions. ConstantOrPropertySerializeHandler writes an instance
 * directly through a Utf8JsonWriter, using the PropName_* fields and the other handlers of this
 * partial class. The Content property caches whatever type info the options hand back for Content.
 * Create_Content builds that object metadata from ContentPropInit and ContentSerializeHandler
 * unless a runtime custom converter takes over.
 */
namespace PHP.VisualStudio.Language.Nodes.Builtin
{
    internal partial class LibraryNodeContentContext
    {
        /// <summary>
        /// Returns the 13 property descriptions for ConstantOrProperty. Entries 0–4 cast to
        /// ConstantOrProperty, and entries 5–12 cast to Member, so every instance passed in must be
        /// usable as both. Each entry pairs a CLR property name with a shorter JSON name, for
        /// example Value becomes "v" and Annotations becomes "an". The options argument is passed
        /// unchanged into every CreatePropertyInfo call, so converters and naming come from the
        /// same options object.
        /// </summary>
        private static System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ConstantOrPropertyPropInit(System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below. A smaller array
            // throws IndexOutOfRangeException when properties[12] is assigned, and a larger one
            // leaves null slots in the returned metadata.
            var properties = new System.Text.Json.Serialization.Metadata.JsonPropertyInfo[13];

            // Value maps to JSON key "v". A null Converter means the string converter is taken
            // from the options. The null-forgiving Setter only silences nullable warnings, so a
            // JSON null still reaches the property. The attribute lookup matches only a public,
            // non-indexed instance property declared on ConstantOrProperty itself with type
            // string, so renaming or retyping it makes the factory return null.
            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.ConstantOrProperty)obj).Value,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.ConstantOrProperty)obj).Value = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "Value",
                JsonPropertyName = "v",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty).GetProperty("Value", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            // CreatePropertyInfo merges these values with the options into a typed
            // JsonPropertyInfo. That object is what the serializer consults when it reads this
            // key.
            properties[0] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // Type maps to JSON key "t" and uses the same string handling and exact-signature
            // attribute lookup as Value.
            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.ConstantOrProperty)obj).Type,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.ConstantOrProperty)obj).Type = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "Type",
                JsonPropertyName = "t",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty).GetProperty("Type", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            properties[1] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // Extension maps to JSON key "e" and is read and written like Value and Type.
            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.ConstantOrProperty)obj).Extension,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.ConstantOrProperty)obj).Extension = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "Extension",
                JsonPropertyName = "e",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty).GetProperty("Extension", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            properties[2] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            // IsConstant has no getter, no setter and no JSON name, and IgnoreCondition.Always
            // excludes it from both reading and writing. The serialize handler below accordingly
            // never writes it, and incoming JSON cannot set it.
            var info3 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty),
                Converter =  null,
                Getter =  null,
                Setter =  null,
                IgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "IsConstant",
                JsonPropertyName =  null,
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty).GetProperty("IsConstant", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(bool), System.Array.Empty<System.Type>(), null),
            };
            properties[3] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            // IsProperty is described like IsConstant: always ignored, never accessed, and absent
            // from the written object.
            var info4 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty),
                Converter =  null,
                Getter =  null,
                Setter =  null,
                IgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "IsProperty",
                JsonPropertyName =  null,
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.ConstantOrProperty).GetProperty("IsProperty", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(bool), System.Array.Empty<System.Type>(), null),
            };
            properties[4] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // Name is declared on Member and maps to JSON key "n". The getter and setter cast to
            // Member, so they also work for ConstantOrProperty instances.
            var info5 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.Member),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.Member)obj).Name,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.Member)obj).Name = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "Name",
                JsonPropertyName = "n",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.Member).GetProperty("Name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            properties[5] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            // These two flags mark Name as non-nullable for reading and for writing. When the
            // options enable RespectNullableAnnotations, a null Name then raises an error on
            // serialization or deserialization. Otherwise the flags change nothing.
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            // TypeArguments maps to JSON key "ta" as a string array. The non-nullable flags set
            // just after the call treat a null array like a null Name.
            var info6 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.Member),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.Member)obj).TypeArguments,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.Member)obj).TypeArguments = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "TypeArguments",
                JsonPropertyName = "ta",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.Member).GetProperty("TypeArguments", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string[]), System.Array.Empty<System.Type>(), null),
            };
            properties[6] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string[]>(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            // Summary maps to JSON key "d". The LocalizedString value is read and written with
            // whatever converter the options provide for that type.
            var info7 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Renvilia.PHP.Manual.Model.LocalizedString>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.Member),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.Member)obj).Summary,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.Member)obj).Summary = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "Summary",
                JsonPropertyName = "d",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.Member).GetProperty("Summary", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(Renvilia.PHP.Manual.Model.LocalizedString), System.Array.Empty<System.Type>(), null),
            };
            properties[7] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<Renvilia.PHP.Manual.Model.LocalizedString>(options, info7);

            // Attributes maps to JSON key "a". Its MemberAttributes value is typed explicitly, so
            // the options decide how it is encoded.
            var info8 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Renvilia.PHP.Manual.Model.MemberAttributes>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.Member),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.Member)obj).Attributes,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.Member)obj).Attributes = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "Attributes",
                JsonPropertyName = "a",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.Member).GetProperty("Attributes", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(Renvilia.PHP.Manual.Model.MemberAttributes), System.Array.Empty<System.Type>(), null),
            };
            properties[8] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<Renvilia.PHP.Manual.Model.MemberAttributes>(options, info8);

            // Compatibility maps to JSON key "c" with type CompatibilityInfo. No nullability flags
            // are set for it, unlike Name or Uri.
            var info9 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Renvilia.PHP.Manual.Model.CompatibilityInfo>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.Member),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.Member)obj).Compatibility,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.Member)obj).Compatibility = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "Compatibility",
                JsonPropertyName = "c",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.Member).GetProperty("Compatibility", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(Renvilia.PHP.Manual.Model.CompatibilityInfo), System.Array.Empty<System.Type>(), null),
            };
            properties[9] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<Renvilia.PHP.Manual.Model.CompatibilityInfo>(options, info9);

            // SeeAlso maps to the three-letter key "see". It is marked non-nullable just after
            // creation.
            var info10 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.Member),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.Member)obj).SeeAlso,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.Member)obj).SeeAlso = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "SeeAlso",
                JsonPropertyName = "see",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.Member).GetProperty("SeeAlso", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            properties[10] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info10);
            properties[10].IsGetNullable = false;
            properties[10].IsSetNullable = false;

            // Uri maps to JSON key "u". It is marked non-nullable just after creation, like Name.
            var info11 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.Member),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.Member)obj).Uri,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.Member)obj).Uri = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "Uri",
                JsonPropertyName = "u",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.Member).GetProperty("Uri", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string), System.Array.Empty<System.Type>(), null),
            };
            properties[11] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info11);
            properties[11].IsGetNullable = false;
            properties[11].IsSetNullable = false;

            // Annotations maps to JSON key "an". This is the last of the 13 entries, and it fills
            // slot 12.
            var info12 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(Renvilia.PHP.Manual.Model.Member),
                Converter =  null,
                Getter = static obj => ((Renvilia.PHP.Manual.Model.Member)obj).Annotations,
                Setter = static (obj, value) => ((Renvilia.PHP.Manual.Model.Member)obj).Annotations = value!,
                IgnoreCondition =  null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling =  null,
                PropertyName = "Annotations",
                JsonPropertyName = "an",
                AttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.Member).GetProperty("Annotations", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, typeof(string[]), System.Array.Empty<System.Type>(), null),
            };
            properties[12] = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string[]>(options, info12);
            properties[12].IsGetNullable = false;
            properties[12].IsSetNullable = false;

            // The array order follows the info0 to info12 declarations. Slots 3 and 4 hold ignored
            // entries, but they still occupy their positions.
            return properties;
        }
        /// <summary>
        /// Writes a ConstantOrProperty as one JSON object in a fixed key order. Scalar strings go
        /// through WriteString. Nested values get a property name followed by a dedicated handler
        /// or a general Serialize call. IsConstant and IsProperty are left out, which matches their
        /// Always-ignore metadata.
        /// </summary>
        private void ConstantOrPropertySerializeHandler(System.Text.Json.Utf8JsonWriter writer, Renvilia.PHP.Manual.Model.ConstantOrProperty? value)
        {
            // A null instance becomes a bare JSON null rather than an empty object. The method
            // returns before any property is written.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every property write below must sit between this call and WriteEndObject. A value
            // written outside that pair leaves the writer in an invalid state.
            writer.WriteStartObject();
            // WriteString with a null string emits a JSON null for that key instead of omitting
            // it. The same holds for Type, Extension, SeeAlso and Uri.
            writer.WriteString(PropName_v, value.Value);
            writer.WriteString(PropName_t, value.Type);
            writer.WriteString(PropName_e, value.Extension);
            writer.WriteString(PropName_n, value.Name);
            // The property name and the value written by StringArraySerializeHandler must stay
            // paired. Dropping either call leaves a key without a value or a value without a key.
            writer.WritePropertyName(PropName_ta);
            StringArraySerializeHandler(writer, value.TypeArguments);
            writer.WritePropertyName(PropName_d);
            // The summary is delegated to LocalizedStringSerializeHandler, which writes the value
            // that belongs to key "d" in this object.
            LocalizedStringSerializeHandler(writer, value.Summary);
            writer.WritePropertyName(PropName_a);
            // Attributes goes through JsonSerializer.Serialize with the MemberAttributes type info
            // rather than a direct handler. Any converter carried by that metadata therefore
            // applies here.
            System.Text.Json.JsonSerializer.Serialize(writer, value.Attributes, MemberAttributes);
            writer.WritePropertyName(PropName_c);
            // Compatibility is written by its own handler right after its key, so the nested value
            // stays inside this object.
            CompatibilityInfoSerializeHandler(writer, value.Compatibility);
            writer.WriteString(PropName_see, value.SeeAlso);
            writer.WriteString(PropName_u, value.Uri);
            writer.WritePropertyName(PropName_an);
            // Annotations reuses the same string-array handler as TypeArguments. A change to that
            // handler affects both keys.
            StringArraySerializeHandler(writer, value.Annotations);
            // Closes the object opened above. After this the writer is back at the level where the
            // caller started.
            writer.WriteEndObject();
        }

        /// <summary>The JsonTypeInfo for Content.</summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<Renvilia.PHP.Manual.Model.Content> Content
        {
            // The first read asks Options.GetTypeInfo for Content and stores the cast result in
            // _Content. Later reads return the stored instance without asking the options again.
            get => _Content ?? (_Content = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<Renvilia.PHP.Manual.Model.Content>)Options.GetTypeInfo(typeof(Renvilia.PHP.Manual.Model.Content)));
        }

        /// <summary>
        /// Builds the JsonTypeInfo for Content against the given options. Either a converter-backed
        /// info or a fresh object description comes back, and in both cases this context is
        /// recorded as its resolver.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<Renvilia.PHP.Manual.Model.Content> Create_Content(System.Text.Json.JsonSerializerOptions options)
        {
            // When the helper succeeds, its jsonTypeInfo is used as is, and the object metadata
            // below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Renvilia.PHP.Manual.Model.Content>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<Renvilia.PHP.Manual.Model.Content> jsonTypeInfo))
            {
                // Instances are created through the public parameterless constructor. Property
                // metadata is produced lazily by ContentPropInit, using the options captured from
                // this method rather than the lambda argument.
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<Renvilia.PHP.Manual.Model.Content>
                {
                    ObjectCreator = static () => new Renvilia.PHP.Manual.Model.Content(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ContentPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(Renvilia.PHP.Manual.Model.Content).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, System.Array.Empty<System.Type>(), null),
                    SerializeHandler = ContentSerializeHandler
                };

                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<Renvilia.PHP.Manual.Model.Content>(options, objectInfo);
                // Setting NumberHandling to a null JsonNumberHandling leaves no type-level
                // override. Number handling for Content therefore follows the options.
                jsonTypeInfo.NumberHandling = default(System.Text.Json.Serialization.JsonNumberHandling?);
            }

            // This line runs on both paths, so the converter-backed info and the freshly built
            // info alike point back to this context as their originating resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
