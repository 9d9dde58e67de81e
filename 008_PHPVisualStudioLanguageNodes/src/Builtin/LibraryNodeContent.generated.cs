/*
 * Supplies System.Text.Json metadata and direct write routines for library node content. The
 * Create_ methods build JsonTypeInfo objects, and the matching SerializeHandler methods write an
 * instance straight to a Utf8JsonWriter without reflecting over it. Each Create_ method first lets
 * a converter registered on the options at runtime take over, and only otherwise builds object or
 * array metadata whose SerializeHandler points at a handler in this context. The handlers nest by
 * calling each other: the array handler hands each element to NameSerializeHandler, and the Type
 * handler hands its collections, summary and compatibility data to other handlers. Every JSON key
 * comes from a shared PropName_ field, so the keys written here depend on those fields' values.
 */
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Frameworks.Blade;
using PHP.VisualStudio.Language.Nodes.Frameworks.Laravel;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Syntax;
using System;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PHP.VisualStudio.Language.Nodes.Builtin;

internal partial class LibraryNodeContentContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Writes a Type as one JSON object. Type's own values come first (base class, interfaces,
    /// methods, constants and properties, extension, mixins, type aliases, trait uses, facade
    /// accessor), then the values it inherits from Member, each read through a Member cast. The key
    /// order in the output follows the statement order exactly, so reordering lines reorders the
    /// keys in the written JSON.
    /// </summary>
    private void TypeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Renvilia.PHP.Manual.Model.Type? value)
    {
        // A null Type is written as the JSON literal null rather than an empty object, so a reader
        // can tell a missing type from one that has no members.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Scalar strings use WriteString, which writes key and value together. Each collection
        // below first writes only its key with WritePropertyName, and the next handler call must
        // then write exactly one JSON value for that key, or the object becomes malformed.
        writer.WriteString(PropName_b, value.BaseClass);
        writer.WritePropertyName(PropName_i);
        // The same StringArraySerializeHandler also writes mixins, type arguments and annotations
        // further down.
        StringArraySerializeHandler(writer, value.Interfaces);
        writer.WritePropertyName(PropName_m);
        ListFunctionSerializeHandler(writer, value.Methods);
        writer.WritePropertyName(PropName_p);
        ListConstantOrPropertySerializeHandler(writer, value.ConstantsAndProperties);
        writer.WriteString(PropName_e, value.Extension);
        writer.WritePropertyName(PropName_mx);
        StringArraySerializeHandler(writer, value.Mixins);
        writer.WritePropertyName(PropName_types);
        DictionaryStringStringSerializeHandler(writer, value.TypeAliases);
        writer.WriteString(PropName_td, value.TraitUses);
        writer.WriteString(PropName_fa, value.FacadeAccessor);
        // From here on the values belong to Member, read through the cast, so all of these keys
        // come after every key that Type declares itself.
        writer.WriteString(PropName_n, ((global::Renvilia.PHP.Manual.Model.Member)value).Name);
        writer.WritePropertyName(PropName_ta);
        StringArraySerializeHandler(writer, ((global::Renvilia.PHP.Manual.Model.Member)value).TypeArguments);
        writer.WritePropertyName(PropName_d);
        LocalizedStringSerializeHandler(writer, ((global::Renvilia.PHP.Manual.Model.Member)value).Summary);
        writer.WritePropertyName(PropName_a);
        // Attributes goes through the general JsonSerializer with the MemberAttributes type info
        // rather than a direct handler call, so whatever converter or handling that metadata
        // carries is applied to this value.
        global::System.Text.Json.JsonSerializer.Serialize(writer, ((global::Renvilia.PHP.Manual.Model.Member)value).Attributes, MemberAttributes);
        writer.WritePropertyName(PropName_c);
        CompatibilityInfoSerializeHandler(writer, ((global::Renvilia.PHP.Manual.Model.Member)value).Compatibility);
        writer.WriteString(PropName_see, ((global::Renvilia.PHP.Manual.Model.Member)value).SeeAlso);
        writer.WriteString(PropName_u, ((global::Renvilia.PHP.Manual.Model.Member)value).Uri);
        writer.WritePropertyName(PropName_an);
        StringArraySerializeHandler(writer, ((global::Renvilia.PHP.Manual.Model.Member)value).Annotations);
        // Closing the object here is what lets the writer accept the next sibling value; an
        // exception from any nested handler above leaves the object open.
        writer.WriteEndObject();
    }
    /// <summary>
    /// Builds the JsonTypeInfo for Name. If the options carry a runtime converter for Name,
    /// TryGetTypeInfoForRuntimeCustomConverter supplies that info and none of the object metadata
    /// below is built; either way, the result is tagged with this context as its originating
    /// resolver.
    /// </summary>
    private JsonTypeInfo<global::Renvilia.PHP.Syntax.Name> Create_Name(global::System.Text.Json.JsonSerializerOptions options)
    {
        // After this if, jsonTypeInfo is set on both paths: it is either the converter's info or
        // the one created inside the branch.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.PHP.Syntax.Name>(options, out JsonTypeInfo<global::Renvilia.PHP.Syntax.Name>? jsonTypeInfo))
        {
            // The metadata pairs a parameterless creator, used for reading, with
            // NameSerializeHandler, used for writing. Property metadata is built lazily through
            // PropertyMetadataInitializer, whose lambda ignores the context argument it receives
            // and uses the captured options. The constructor attribute lookup asks reflection for
            // the public parameterless instance constructor declared on Name itself.
            JsonObjectInfoValues<global::Renvilia.PHP.Syntax.Name> objectInfo = new()
            {
                ObjectCreator = static () => new global::Renvilia.PHP.Syntax.Name(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => NamePropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetConstructor(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = NameSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Renvilia.PHP.Syntax.Name>(options, objectInfo);
            // Default number handling leaves Name's output unchanged, since all of its described
            // properties are strings or booleans.
            jsonTypeInfo.NumberHandling = default;
        }

        // This is set outside the branch so that both built info and converter-supplied info
        // report this context as their source.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes Name's twelve public properties, one string and eleven booleans, as array slots 0
    /// to 11; the array length of 12 has to grow along with any added entry. Every entry has a
    /// getter and no setter, so reading JSON through this metadata can create a Name but cannot
    /// assign any of these values.
    /// </summary>
    private static JsonPropertyInfo[] NamePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[12];

        // Each entry gives the property name in PropertyName and leaves JsonPropertyName null, so
        // the JSON key is derived from the property name under the options' naming policy.
        // AttributeProviderFactory looks the property up by that same string and return type, so
        // renaming a property means changing the string, the getter and the lookup together.
        JsonPropertyInfoValues<string> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).Value,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Value",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("Value", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        // Slot 0 holds Value, the only string; slots 1 to 11 hold the boolean flags in the same
        // order that NameSerializeHandler writes them.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

        // The boolean entries differ only in getter, name and reflection lookup: IsCloneName
        // through IsToStringName come first, then the class-name flags, then IsGenerated.
        JsonPropertyInfoValues<bool> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsCloneName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsCloneName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsCloneName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

        JsonPropertyInfoValues<bool> info2 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsConstructName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsConstructName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsConstructName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

        JsonPropertyInfoValues<bool> info3 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsDestructName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsDestructName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsDestructName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

        JsonPropertyInfoValues<bool> info4 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsCallName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsCallName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsCallName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

        JsonPropertyInfoValues<bool> info5 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsCallStaticName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsCallStaticName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsCallStaticName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

        JsonPropertyInfoValues<bool> info6 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsToStringName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsToStringName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsToStringName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info6);

        // IsParentClassName, IsSelfClassName and IsStaticClassName take slots 7 to 9, before
        // IsReservedClassName at 10, which matches the write order in NameSerializeHandler.
        JsonPropertyInfoValues<bool> info7 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsParentClassName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsParentClassName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsParentClassName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);

        JsonPropertyInfoValues<bool> info8 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsSelfClassName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsSelfClassName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsSelfClassName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[8] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);

        JsonPropertyInfoValues<bool> info9 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsStaticClassName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsStaticClassName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsStaticClassName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[9] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);

        JsonPropertyInfoValues<bool> info10 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsReservedClassName,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsReservedClassName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsReservedClassName", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[10] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info10);

        // IsGenerated fills slot 11, the last index of the 12-slot array.
        JsonPropertyInfoValues<bool> info11 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Renvilia.PHP.Syntax.Name),
            Converter = null,
            Getter = static obj => ((global::Renvilia.PHP.Syntax.Name)obj).IsGenerated,
            Setter = null,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "IsGenerated",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.Name).GetProperty("IsGenerated", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, returnType: typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[11] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info11);

        // The array goes back to the PropertyMetadataInitializer set up in Create_Name when Name's
        // property metadata is first needed.
        return properties;
    }

    /// <summary>
    /// Writes a Name as one object containing Value and all eleven flags, with every key present
    /// even when a flag is false, so every Name written here has the same twelve keys in the order
    /// of NamePropInit's array. For a Name whose only set flag is IsCallName, the object holds
    /// Value followed by eleven booleans, and only the one under PropName_IsCallName is true.
    /// </summary>
    private void NameSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Renvilia.PHP.Syntax.Name value)
    {
        writer.WriteStartObject();
        // WriteString still writes the Value key when Value is null, giving it a JSON null.
        writer.WriteString(PropName_Value, value.Value);
        writer.WriteBoolean(PropName_IsCloneName, value.IsCloneName);
        writer.WriteBoolean(PropName_IsConstructName, value.IsConstructName);
        writer.WriteBoolean(PropName_IsDestructName, value.IsDestructName);
        writer.WriteBoolean(PropName_IsCallName, value.IsCallName);
        writer.WriteBoolean(PropName_IsCallStaticName, value.IsCallStaticName);
        writer.WriteBoolean(PropName_IsToStringName, value.IsToStringName);
        writer.WriteBoolean(PropName_IsParentClassName, value.IsParentClassName);
        writer.WriteBoolean(PropName_IsSelfClassName, value.IsSelfClassName);
        writer.WriteBoolean(PropName_IsStaticClassName, value.IsStaticClassName);
        writer.WriteBoolean(PropName_IsReservedClassName, value.IsReservedClassName);
        writer.WriteBoolean(PropName_IsGenerated, value.IsGenerated);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Builds metadata for Name[] the same way Create_Name builds object metadata: a runtime
    /// converter wins if present, and otherwise CreateArrayInfo wraps NameArraySerializeHandler.
    /// </summary>
    private JsonTypeInfo<global::Renvilia.PHP.Syntax.Name[]> Create_NameArray(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.PHP.Syntax.Name[]>(options, out JsonTypeInfo<global::Renvilia.PHP.Syntax.Name[]>? jsonTypeInfo))
        {
            // ObjectCreator stays null because an array is produced by the array metadata itself
            // rather than by a parameterless constructor.
            JsonCollectionInfoValues<global::Renvilia.PHP.Syntax.Name[]> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = NameArraySerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Renvilia.PHP.Syntax.Name>(options, collectionInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        // As in Create_Name, both the converter path and the built path are tagged with this
        // context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes null for a null array and otherwise a JSON array with one Name object per element, in
    /// index order; an empty array gives []. For a two-element array, the loop runs with i = 0 and
    /// i = 1 and calls NameSerializeHandler once for each.
    /// </summary>
    private void NameArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Renvilia.PHP.Syntax.Name[]? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Length; i++)
        {
            // Elements go straight to NameSerializeHandler rather than through Name's type info,
            // so a runtime converter registered for Name is not consulted for array elements on
            // this path.
            NameSerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Builds QualifiedName metadata on the same pattern as Create_Name, with QualifiedNamePropInit
    /// supplying the properties lazily and QualifiedNameSerializeHandler writing instances.
    /// </summary>
    private JsonTypeInfo<global::Renvilia.PHP.Syntax.QualifiedName> Create_QualifiedName(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter on the options for QualifiedName replaces the metadata below, exactly as for
        // Name.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Renvilia.PHP.Syntax.QualifiedName>(options, out JsonTypeInfo<global::Renvilia.PHP.Syntax.QualifiedName>? jsonTypeInfo))
        {
            // The constructor attribute lookup asks reflection for the public parameterless
            // instance constructor declared on QualifiedName itself, the same constructor the
            // creator calls.
            JsonObjectInfoValues<global::Renvilia.PHP.Syntax.QualifiedName> objectInfo = new()
            {
                ObjectCreator = static () => new global::Renvilia.PHP.Syntax.QualifiedName(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => QualifiedNamePropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::Renvilia.PHP.Syntax.QualifiedName).GetConstructor(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = QualifiedNameSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Renvilia.PHP.Syntax.QualifiedName>(options, objectInfo);
            // QualifiedName's numbers follow the options' own number handling, since no override
            // is set here.
            jsonTypeInfo.NumberHandling = default;
        }

        // The tag is applied after the branch, so converter-supplied info for QualifiedName is
        // tagged too.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
