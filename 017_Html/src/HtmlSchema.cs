/*
 * Represents one loaded schema: case-insensitive maps of top-level elements, named scopes, element
 * groups, data types and attribute groups, plus the schemas it includes. Readers fill these maps.
 * Queries go through the schema directly or through its IHtmlElement face, where it acts as an
 * unnamed root container whose children are the top-level elements. Child-relationship queries go
 * to an ElementIndex built over this schema, and descriptions come from a loader tied to the
 * schema file.
 */
using System.Collections.Generic;
using Renvilia.VisualStudio.Html.Schemas;
using System;

internal sealed class HtmlSchema : PropertyBag, IHtmlElement, IHtmlSchema
{
    /// <summary>
    /// Created in the constructor over this instance; it answers GetAllowedChildren and
    /// IsChildAllowed.
    /// </summary>
    ElementIndex _elementIndex;
    IDictionary<string, SchemaElement> _elements;
    IDictionary<string, ElementScope> _scopes;
    IDictionary<string, ElementGroup> _elementDefinitions;
    IDictionary<string, AttributeSet> _dataTypes;
    IDictionary<string, AttributeGroup> _attributeGroups;
    IList<HtmlSchema> _includes;
    ItemDescriptionLoader _descriptions;
    string _fileName;

    /// <summary>
    /// A schema has no owning schema, so the base bag's schema reference is null and GetSchema on
    /// it returns null.
    /// </summary>
    internal HtmlSchema(string fileName = null)
        : base(KnownNames.nameList, null)
    {
        this.SetElements(new Dictionary<string, SchemaElement>(StringComparer.OrdinalIgnoreCase));
        this.SetScopes(new Dictionary<string, ElementScope>(StringComparer.OrdinalIgnoreCase));
        this.SetElementDefinitions(new Dictionary<string, ElementGroup>(StringComparer.OrdinalIgnoreCase));
        this.SetDataTypes(new Dictionary<string, AttributeSet>(StringComparer.OrdinalIgnoreCase));
        this.SetAttributeGroups(new Dictionary<string, AttributeGroup>(StringComparer.OrdinalIgnoreCase));
        this.SetIncludes(new List<HtmlSchema>());

        this._elementIndex = new ElementIndex(this);

        // Without a file name, both the file name and the description loader stay null, and
        // GetDescriptionById then returns the empty description.
        if (!string.IsNullOrEmpty(fileName))
        {
            this.SetFileName(fileName);
            this.SetDescriptions(new ItemDescriptionLoader(fileName));
        }
    }

    public IDictionary<string, SchemaElement> GetElements()
    {
        return this._elements;
    }

    internal void SetElements(IDictionary<string, SchemaElement> value)
    {
        this._elements = value;
    }

    public IDictionary<string, ElementScope> GetScopes()
    {
        return this._scopes;
    }

    internal void SetScopes(IDictionary<string, ElementScope> value)
    {
        this._scopes = value;
    }

    public IDictionary<string, ElementGroup> GetElementDefinitions()
    {
        return this._elementDefinitions;
    }

    internal void SetElementDefinitions(IDictionary<string, ElementGroup> value)
    {
        this._elementDefinitions = value;
    }

    public IDictionary<string, AttributeSet> GetDataTypes()
    {
        return this._dataTypes;
    }

    internal void SetDataTypes(IDictionary<string, AttributeSet> value)
    {
        this._dataTypes = value;
    }

    public IDictionary<string, AttributeGroup> GetAttributeGroups()
    {
        return this._attributeGroups;
    }

    internal void SetAttributeGroups(IDictionary<string, AttributeGroup> value)
    {
        this._attributeGroups = value;
    }

    public IList<HtmlSchema> GetIncludes()
    {
        return this._includes;
    }

    internal void SetIncludes(IList<HtmlSchema> value)
    {
        this._includes = value;
    }

    public ItemDescriptionLoader GetDescriptions()
    {
        return this._descriptions;
    }

    internal void SetDescriptions(ItemDescriptionLoader value)
    {
        this._descriptions = value;
    }

    public string GetFileName()
    {
        return this._fileName;
    }

    private void SetFileName(string value)
    {
        this._fileName = value;
    }

    public string FileName
    {
        get
        {
            return this.GetFileName();
        }
    }

    public string FriendlyName { get { return this.GetPropertyValue(SchemaItemProperty.FriendlyName); } }

    public string Uri { get { return this.GetPropertyValue(SchemaItemProperty.TargetNamespace); } }

    public int HtmlVersion
    {
        get
        {
            if (!this.IsHtmlSchema)
                return 0; // 0 - no HTML

            // Takes the first character of the flavor value as a digit; for example, "5" gives 5.
            // Non-HTML schemas return 0 before the value is read.
            string version = ((IHtmlSchema)this).GetPropertyValue(SchemaItemProperty.HtmlFlavor);
            return version[0] - '0'; // HTML version
        }
    }

    public bool IsHtmlSchema
    {
        get
        {
            // A missing value means false. Otherwise bool.Parse throws FormatException for text
            // that is not a Boolean.
            var val = this.GetPropertyValue(SchemaItemProperty.IsHtmlSchema);
            return val != null && bool.Parse(val);
        }
    }

    public bool IsSupplemental
    {
        get
        {
            var val = this.GetPropertyValue(SchemaItemProperty.IsSupplemental);
            return val != null && bool.Parse(val);
        }
    }

    public string GetPropertyValue(SchemaItemProperty property)
    {
        return this.GetValue2((int)property);
    }

    public ICollection<IHtmlElement> GetTopLevelElements()
    {
        // Returns a new list on each call, so callers may change it without touching the schema's
        // map.
        List<IHtmlElement> elements = new List<IHtmlElement>();
        foreach (var element in this.GetElements().Values)
        {
            elements.Add(element);
        }
        return elements;
    }

    public IHtmlElement GetElementInfo(string name)
    {
        SchemaElement elementInfo = null;
        // TryGetValue leaves elementInfo null on a miss, so an unknown name returns null instead
        // of throwing. Only top-level elements are searched.
        this.GetElements().TryGetValue(name, out elementInfo);
        return elementInfo;
    }

    public bool IsPropertyValueEqual(SchemaItemProperty property, string valueToCompare, bool ignoreCase)
    {
        string prop = this.GetValue2((int)property);
        // string.Compare treats two nulls as equal and null as less than any string, so a missing
        // property matches only a null comparand.
        StringComparison comp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return 0 == string.Compare(valueToCompare, prop, comp);
    }

    public IHtmlItemDescription GetDescriptionById(int id)
    {
        // Empty is a shared instance with empty strings, not null.
        if (this.GetDescriptions() == null)
            return ItemDescription.Empty;
        return this.GetDescriptions().GetDescription(id);
    }

    public ICollection<IHtmlElement> GetAllowedChildren(string name)
    {
        return this._elementIndex.GetElements(name);
    }

    public bool IsChildAllowed(string elementName, string childName)
    {
        return this._elementIndex.HasRelation(elementName, childName);
    }

    /// <summary>
    /// The explicit IHtmlElement members make the schema a root pseudo-element: no name, no
    /// description, no attributes, and always a container.
    /// </summary>
    string IHtmlElement.Name
    {
        get { return null; }
    }

    IHtmlItemDescription IHtmlElement.Description
    {
        get { return null; }
    }


    bool IHtmlElement.IsContainer()
    {
        return true;
    }

    ICollection<IHtmlElement> IHtmlElement.GetChildren()
    {
        return this.GetTopLevelElements();
    }

    IHtmlElement IHtmlElement.GetChild(string name)
    {
        return this.GetElementInfo(name);
    }

    ICollection<IHtmlAttribute> IHtmlElement.GetAttributes()
    {
        return new List<IHtmlAttribute>();
    }

    IHtmlAttribute IHtmlElement.GetAttribute(string name)
    {
        return null;
    }


    string IHtmlElement.GetPropertyValue(ElementProperty key)
    {
        // description for HTML element is not available
        return null;
    }


    IHtmlSchema IHtmlElement.GetSchemaItem()
    {
        return this;
    }

    bool IHtmlElement.PropertyValueEquals(ElementProperty property, string valueToCompare, bool ignoreCase)
    {
        // description for HTML element is not available
        return false;
    }
}
