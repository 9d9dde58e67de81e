/*
 * Declares the enums that select properties on schema attributes, attribute values, elements and
 * schemas, passed to the GetPropertyValue and equality methods of the schema interfaces. Each
 * member has an explicit value.
 */
namespace Renvilia.VisualStudio.Html.Schemas
{
    /// <summary>
    /// Values run without gaps from 0 to 33. NonBrowseable (6) and NonBrowsable (18) are separate
    /// members with separate values, so choosing one or the other selects a different property.
    /// </summary>
    public enum AttributeProperty : int
    {
        Default = 0,
        Fixed = 1,
        Name = 2,
        Type = 3,
        Use = 4,
        ContentType = 5,
        NonBrowseable = 6,
        AssociatedForm = 7,
        AssociatedControlId = 8,
        Builder = 9,
        Category = 10,
        Deprecated = 11,
        DeprecatedInTool = 12,
        Description = 13,
        DisallowedOnMobilePages = 14,
        Flag = 15,
        InputType = 16,
        IsCulture = 17,
        NonBrowsable = 18,
        NonFilterable = 19,
        OmType = 20,
        PreferredExtensions = 21,
        ReadOnly = 22,
        RequiredAttribute = 23,
        RequiredAttributeValue = 24,
        RequiredParent = 25,
        RenameType = 26,
        ServerAttribute = 27,
        LanguageExtensions = 28,
        ServerLanguages = 29,
        Standalone = 30,
        MapsToName = 31,
        RequiredProjectCapabilities = 32,
        DataWinControl = 33,
    }

    /// <summary>
    /// The argument type for IHtmlAttributeValue's property methods, with values 0 to 3.
    /// </summary>
    public enum AttributeValueProperty : int
    {
        Value = 0,
        Description = 1,
        NonBrowsable = 2,
        RequiredAttribute = 3,
    }

    /// <summary>
    /// Values run without gaps from 0 to 35. NonBrowsable is 27 here, unrelated to the numbers of
    /// the same name in the attribute enum.
    /// </summary>
    public enum ElementProperty : int
    {
        Form = 0,
        MaxOccurs = 1,
        MinOccurs = 2,
        Mixed = 3,
        Name = 4,
        Type = 5,
        ContentType = 6,
        AdditionalChildContent = 7,
        AnyAttribute = 8,
        ChildrenDerivedFrom = 9,
        ClientOm = 10,
        ContainsPropertyPersistedAsText = 11,
        ContentModel = 12,
        CustomPersist = 13,
        Deprecated = 14,
        Description = 15,
        DisallowedAncestor = 16,
        DisallowedInMobilePages = 17,
        DisplayName = 18,
        ExcludeFromCollections = 19,
        HtmlEquivalent = 20,
        ImplicitClosure = 21,
        IsLicensed = 22,
        IsProperty = 23,
        IsXml = 24,
        TemplateDerived = 25,
        NoAmbientContentModel = 26,
        NonBrowsable = 27,
        OverrideAddParsedSubObject = 28,
        ParseChildren = 29,
        QualifiedBaseTypeName = 30,
        QualifiedTypeName = 31,
        RequiredAncestor = 32,
        SingleTemplateInstance = 33,
        TagKey = 34,
        RequiredProjectCapabilities = 35,
    }

    /// <summary>
    /// Slots of an element type's values, which an ElementType stores by ElementPropertyNames: the
    /// type is empty where slot 3 reads "true" and a map where slot 8 is set (the scope lookups of
    /// SchemaElement.IsContainer read the same slots).
    /// </summary>
    internal enum ElementTypeProperty : int
    {
        IsEmpty = 3,
        IsMap = 8,
    }

    /// <summary>
    /// The argument type for IHtmlSchema's SchemaItemProperty overloads, with values 0 to 23. It is
    /// distinct from ElementProperty, although a schema accepts both enums through separate
    /// overloads.
    /// </summary>
    public enum SchemaItemProperty : int
    {
        Path = 0,
        TargetNamespace = 1,
        Version = 2,
        ClientOm = 3,
        CssSchema = 4,
        CustomAttributePrefix = 5,
        DefaultNs = 6,
        FriendlyName = 7,
        GeneratedControlSchema = 8,
        HtmlFlavor = 9,
        Icon = 10,
        IsAspSchema = 11,
        IsHtmlSchema = 12,
        IsMobileSchema = 13,
        IsServerSchema = 14,
        IsSupplemental = 15,
        MultipleScriptLanguages = 16,
        NonBrowseable = 17,
        SuccintFriendlyName = 18,
        XhtmlValidation = 19,
        XmlNs = 20,
        XmlNsSvg = 21,
        XmlNsVs = 22,
        XmlNsXsd = 23,
    }
}
