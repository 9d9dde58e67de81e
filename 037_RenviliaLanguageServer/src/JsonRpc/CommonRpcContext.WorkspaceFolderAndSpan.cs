/*
 * Tells System.Text.Json how to read and write workspace folders, arrays of them, text spans, the
 * MessageType enum, and sequences of diagnostics and locations, inside a serializer context that
 * is also a type resolver. Each Create_ method first lets a converter registered in the options at
 * runtime take over its type; otherwise it builds a contract from a property list or a collection
 * description, plus a direct write handler. The write handlers stream straight to a
 * Utf8JsonWriter, and each collection handler calls an element handler for every item. The public
 * typed properties ask Options for metadata on first use and keep the result in a backing field
 * for later calls.
 */
#pragma warning disable CS0162, CS0219, CS0618, CS1591, CS8669, SYSLIB1222
namespace Renvilia.LanguageServer.JsonRpc
{
    public partial class CommonRpcContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property list the library uses when a WorkspaceFolder is read or written
        /// through metadata instead of the direct handler below. Both entries are string properties
        /// with a getter and a setter, so uri and name round-trip. JsonPropertyName is null, so the
        /// JSON key comes from PropertyName after any naming policy in the options is applied.
        /// </summary>
        static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WorkspaceFolderPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The order of this array is the order in which properties are written on the metadata
            // path. It matches the uri-then-name order of WorkspaceFolderSerializeHandler, so both
            // paths produce keys in the same sequence.
            return [
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(
                    options,
                    new()
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.WorkspaceFolder),
                        Converter = null,
                        Getter = static (obj) => ((global::Renvilia.LanguageServer.Protocol.WorkspaceFolder)obj).uri,
                        Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.WorkspaceFolder)obj).uri = value!,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "uri",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.WorkspaceFolder).GetProperty("uri", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                    }
                ),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(
                    options,
                    new()
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Renvilia.LanguageServer.Protocol.WorkspaceFolder),
                        Converter = null,
                        Getter = static (obj) => ((global::Renvilia.LanguageServer.Protocol.WorkspaceFolder)obj).name,
                        Setter = static (obj, value) => ((global::Renvilia.LanguageServer.Protocol.WorkspaceFolder)obj).name = value!,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "name",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Renvilia.LanguageServer.Protocol.WorkspaceFolder).GetProperty("name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                    }
                ),
            ];
        }
        /// <summary>
        /// Direct write path for one folder, used on its own and for each element by
        /// WorkspaceFolderArraySerializeHandler. It writes keys from the PropName_ fields and never
        /// consults the property list above, so the two must list the same properties for both
        /// paths to give the same JSON.
        /// </summary>
        void WorkspaceFolderSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Renvilia.LanguageServer.Protocol.WorkspaceFolder? value)
        {
            // A null folder becomes the JSON literal null rather than an empty object, and nothing
            // else is written for it.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            // Keys go out in the fixed order uri, then name. WriteString writes a null string as
            // JSON null instead of skipping the key, so both keys are always present for a
            // non-null folder.
            writer.WriteString(PropName_uri, value.uri);
            writer.WriteString(PropName_name, value.name);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Supplies the contract for WorkspaceFolder[]. The return type is nullable, but both
        /// branches below return a non-null info.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.WorkspaceFolder[]>? Create_WorkspaceFolderArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for WorkspaceFolder[] registered in the options at runtime takes
            // precedence over everything below. When one is found, its info is used as it is, and
            // only the resolver link is set on it.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.LanguageServer.Protocol.WorkspaceFolder[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Renvilia.LanguageServer.Protocol.WorkspaceFolder[]> jsonTypeInfo))
            {
                // ObjectCreator is null because the library's array support builds the array on
                // read, not a parameterless constructor. SerializeHandler hands the library the
                // direct write path for the whole array.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Renvilia.LanguageServer.Protocol.WorkspaceFolder[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = WorkspaceFolderArraySerializeHandler,
                };

                // The element type argument is WorkspaceFolder, so on read each array item is
                // handled with the WorkspaceFolder metadata from the same options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Renvilia.LanguageServer.Protocol.WorkspaceFolder>(options, objectInfo);
                // Null leaves number handling to whatever the options specify instead of
                // overriding it for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Runs on both branches, so even an info that came from a runtime converter is
            // recorded as produced by this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes the whole array as one JSON array, with null input written as null and every
        /// element passed through the single-folder handler. A lone folder and a folder inside an
        /// array therefore render identically.
        /// </summary>
        private void WorkspaceFolderArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Renvilia.LanguageServer.Protocol.WorkspaceFolder[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // The brackets surround the loop even when it runs zero times, so an empty array is
            // written as [] and not as null.
            writer.WriteStartArray();

            // Index loop up to Length; elements are written in array order, with no filtering or
            // reordering.
            for (int i = 0; i < value.Length; i++)
            {
                // Null entries are passed on unchanged, and the single-folder handler turns them
                // into null. For example, an array holding a folder and then a null is written as
                // [{...}, null].
                WorkspaceFolderSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable 8769 // Proxy can be null depending on the target framework
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Renvilia.PHP.Text.Span> Span => _Span ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Renvilia.PHP.Text.Span>)Options.GetTypeInfo(typeof(global::Renvilia.PHP.Text.Span));
#pragma warning restore 8769

        /// <summary>
        /// Builds the contract for Span as an object with a parameterless constructor for reads and
        /// SpanSerializeHandler for writes. As in the other Create_ methods, a runtime converter
        /// found in the options replaces all of this.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Renvilia.PHP.Text.Span> Create_Span(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.PHP.Text.Span>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Renvilia.PHP.Text.Span> jsonTypeInfo))
            {
                // PropertyMetadataInitializer ignores its argument and captures options, so
                // SpanPropInit is called only when the library asks for the property list, not
                // here. The reflection lookup for the parameterless instance constructor likewise
                // runs only when constructor attributes are requested.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Renvilia.PHP.Text.Span> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Renvilia.PHP.Text.Span(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SpanPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Text.Span).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SpanSerializeHandler,
                };

                // CreateObjectInfo combines the creator, the deferred property list and the write
                // handler into one contract bound to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Renvilia.PHP.Text.Span>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Lists five Span properties: Start, End and Length as int, and IsEmpty and IsValid as
        /// bool. Every entry has Setter = null, so the deserializer cannot assign any of them. A
        /// Span read from JSON keeps whatever the parameterless constructor produced, whatever the
        /// incoming values.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SpanPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Array order fixes the write order on the metadata path: Start, End, Length, IsEmpty,
            // IsValid. This is the same order SpanSerializeHandler uses.
            return [
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
                    options,
                    new()
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Renvilia.PHP.Text.Span),
                        Converter = null,
                        Getter = static (obj) => ((global::Renvilia.PHP.Text.Span)obj).Start,
                        Setter = null,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Start",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Text.Span).GetProperty("Start", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
                    }
                ),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
                    options,
                    new()
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Renvilia.PHP.Text.Span),
                        Converter = null,
                        Getter = static (obj) => ((global::Renvilia.PHP.Text.Span)obj).End,
                        Setter = null,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "End",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Text.Span).GetProperty("End", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
                    }
                ),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
                    options,
                    new()
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Renvilia.PHP.Text.Span),
                        Converter = null,
                        Getter = static (obj) => ((global::Renvilia.PHP.Text.Span)obj).Length,
                        Setter = null,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "Length",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Text.Span).GetProperty("Length", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
                    }
                ),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(
                    options,
                    new()
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Renvilia.PHP.Text.Span),
                        Converter = null,
                        Getter = static (obj) => ((global::Renvilia.PHP.Text.Span)obj).IsEmpty,
                        Setter = null,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "IsEmpty",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Text.Span).GetProperty("IsEmpty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
                    }
                ),
                global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(
                    options,
                    new()
                    {
                        IsProperty = true,
                        IsPublic = true,
                        IsVirtual = false,
                        DeclaringType = typeof(global::Renvilia.PHP.Text.Span),
                        Converter = null,
                        Getter = static (obj) => ((global::Renvilia.PHP.Text.Span)obj).IsValid,
                        Setter = null,
                        IgnoreCondition = null,
                        HasJsonInclude = false,
                        IsExtensionData = false,
                        NumberHandling = null,
                        PropertyName = "IsValid",
                        JsonPropertyName = null,
                        AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Text.Span).GetProperty("IsValid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
                    }
                ),
            ];
        }
        /// <summary>
        /// Direct write path for a Span. The parameter is not nullable, so there is no null branch.
        /// All five values are read from the getters at write time, so Length, IsEmpty and IsValid
        /// appear in the JSON exactly as those getters report them; nothing is recomputed here.
        /// </summary>
        private void SpanSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Renvilia.PHP.Text.Span value)
        {
            writer.WriteStartObject();
            writer.WriteNumber(PropName_Start, value.Start);
            writer.WriteNumber(PropName_End, value.End);
            writer.WriteNumber(PropName_Length, value.Length);
            // The two flags go out through WriteBoolean, so they appear as JSON true or false,
            // never as numbers.
            writer.WriteBoolean(PropName_IsEmpty, value.IsEmpty);
            writer.WriteBoolean(PropName_IsValid, value.IsValid);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable 8769 // Proxy can be null depending on the target framework
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<MessageType> MessageType => _MessageType ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<MessageType>)Options.GetTypeInfo(typeof(MessageType));
#pragma warning restore 8769

        /// <summary>
        /// Builds the contract for MessageType as a plain value handled by a single converter, with
        /// no property list, unlike the object contracts above.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<MessageType> Create_MessageType(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<MessageType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<MessageType> jsonTypeInfo))
            {
                // Without a runtime converter in the options, the library's standard enum
                // converter is used. Under default options it writes the enum's underlying number,
                // not its name.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<MessageType>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<MessageType>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable 8769 // Proxy can be null depending on the target framework
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>> IEnumerableDiagnostic => _IEnumerableDiagnostic ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>));
#pragma warning restore 8769

        /// <summary>
        /// Builds the contract for IEnumerable&lt;Diagnostic&gt; as an enumerable with Diagnostic
        /// as its element type. Writes go through IEnumerableDiagnosticSerializeHandler, and reads
        /// rely on the Diagnostic metadata for each item.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>> Create_IEnumerableDiagnostic(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>> jsonTypeInfo))
            {
                // ObjectCreator is null because an interface type has no constructor to call, so
                // creating the collection on read is left to the library's enumerable support.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IEnumerableDiagnosticSerializeHandler,
                };

                // The collection type and the element type are passed as separate type arguments;
                // the second one decides which metadata handles each item.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>, global::Renvilia.LanguageServer.Protocol.Diagnostic>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes any IEnumerable&lt;Diagnostic&gt; as a JSON array. The sequence is enumerated
        /// exactly once, during the write, so a deferred query runs at this point. An exception
        /// thrown while producing elements leaves this method with the array still open in the
        /// writer.
        /// </summary>
        private void IEnumerableDiagnosticSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Diagnostic>? value)
        {
            // A null sequence becomes JSON null. An empty sequence falls through and is written as
            // [].
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::Renvilia.LanguageServer.Protocol.Diagnostic element in value)
            {
                // Each element is handed to DiagnosticSerializeHandler, so each element's shape,
                // and what a null entry becomes, is decided there, not here.
                DiagnosticSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable 8769 // Proxy can be null depending on the target framework
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>> IEnumerableLocation => _IEnumerableLocation ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>));
#pragma warning restore 8769

        /// <summary>
        /// Same structure as Create_IEnumerableDiagnostic, with Location as the element type and
        /// IEnumerableLocationSerializeHandler as the write path.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>> Create_IEnumerableLocation(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IEnumerableLocationSerializeHandler,
                };

                // The element type argument, Location, decides which metadata reads each item when
                // JSON is deserialized into this sequence type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>, global::Renvilia.LanguageServer.Protocol.Location>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Mirrors IEnumerableDiagnosticSerializeHandler: null becomes null, and otherwise one pass
        /// over the sequence writes each Location in order between the brackets. For example, two
        /// locations produce [{...}, {...}], and zero produce [].
        /// </summary>
        private void IEnumerableLocationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.Location>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::Renvilia.LanguageServer.Protocol.Location element in value)
            {
                // Element formatting, including what a null entry turns into, belongs to
                // LocationSerializeHandler.
                LocationSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
#pragma warning disable 8769 // Proxy can be null depending on the target framework
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.PublishDiagnosticsParams>> IEnumerablePublishDiagnosticsParams => _IEnumerablePublishDiagnosticsParams ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.PublishDiagnosticsParams>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IEnumerable<global::Renvilia.LanguageServer.Protocol.PublishDiagnosticsParams>));
#pragma warning restore 8769
    }
}
#pragma warning restore CS0162, CS0219, CS0618, CS1591, CS8669, SYSLIB1222
