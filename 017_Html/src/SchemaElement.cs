/*
 * Represents one element definition as a property bag linked to an optional ElementScope that
 * supplies its content model. Property reads fall back to the scope when the element's own slot is
 * null. The child and attribute queries delegate to the scope and give empty results when no scope
 * is linked.
 */
using System;
using System.Collections.Generic;
using Renvilia.VisualStudio.Html.Schemas;

internal sealed class SchemaElement : PropertyBag, IHtmlElement
{
    /// <summary>
    /// Set either inline by the reader or later by ResolveReferences from a named scope. It stays
    /// null if the name is not found.
    /// </summary>
    ElementScope _scope;

    internal SchemaElement(HtmlSchema schema)
        : base(AttributeNameTable.AttributeNames, schema)
    {
    }

    internal ElementScope GetScope()
    {
        return this._scope;
    }

    internal void SetScope(ElementScope scope)
    {
        this._scope = scope;
    }

    public override string GetValue2(int index)
    {
        string value = base.GetValue2(index);
        // Only null triggers the fallback, so an empty string set on the element still hides the
        // scope's value.
        if (value == null && this.GetScope() != null)
        {
            value = this.GetScope().GetValue2(index);
        }
        return value;
    }

    #region IElementInfo Members

    /// <summary>
    /// Name of elemement
    /// </summary>
    public string Name
    {
        get { return this.GetPropertyValue(ElementProperty.Name); }
    }

    public IHtmlItemDescription Description
    {
        get
        {
            string descIndex = this.GetPropertyValue(ElementProperty.Description);
            int id;
            // The description property holds a numeric id. Anything that does not parse, including
            // null, yields the empty description.
            if (int.TryParse(descIndex, out id))
            {
                return this.GetSchema().GetDescriptionById(id);
            }
            return ItemDescription.Empty;
        }
    }

    /// <summary>
    /// Can contain any children
    /// </summary>
    public bool IsContainer()
    {
        // Without a scope the element counts as a container. With a scope, it is a leaf only when
        // slot 3 differs from a fixed resource string, slot 8 is unset, and the scope offers no
        // child elements.
        bool isContainer = true;
        if (this.GetScope() != null)
        {
            var tagName = this.GetScope().GetValue2(3);
            if (0 != string.CompareOrdinal(tagName, ResourceStrings.DecodeString(233567003)) &&
                this.GetScope().GetValue2(8) == null &&
                this.GetScope().GetChildElements().Count == 0)
            {
                isContainer = false;
            }
        }

        return isContainer;
    }

    /// <summary>
    /// Collection of branches
    /// </summary>
    public ICollection<IHtmlElement> GetChildren()
    {
        if (this.GetScope() == null)
            return new List<IHtmlElement>();

        return this.GetScope().GetChildElements();
    }

    /// <summary>
    /// Returns information about supported child element
    /// </summary>
    public IHtmlElement GetChild(string childName)
    {
        if (this.GetScope() == null)
            return null;

        return this.GetScope().FindElement(childName);
    }

    /// <summary>
    /// Returns collection of expectable attributes
    /// </summary>
    public ICollection<IHtmlAttribute> GetAttributes()
    {
        if (this.GetScope() == null)
            return new List<IHtmlAttribute>();

        return this.GetScope().GetAllAttributes();
    }

    /// <summary>
    /// Returns information about supported attribute
    /// </summary>
    public IHtmlAttribute GetAttribute(string attName)
    {
        if (this.GetScope() == null)
            return null;

        return this.GetScope().FindAttribute(attName);
    }

    /// <summary>
    /// Returns value of requested information property
    /// </summary>
    public string GetPropertyValue(ElementProperty key)
    {
        return this.GetValue2((int)key);
    }

    public IHtmlSchema GetSchemaItem()
    {
        return this.GetSchema();
    }

    /// <summary>
    /// Property values comparison
    /// </summary>
    public bool PropertyValueEquals(ElementProperty property, string valueToCompare, bool ignoreCase)
    {
        // string.Equals with a comparison type treats two nulls as equal, so a missing property
        // equals a null comparand.
        StringComparison comp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return string.Equals(valueToCompare, this.GetPropertyValue(property), comp);
    }

    #endregion

    public override string ToString()
    {
        // Goes through the interface, so the result is the same value as the Name property.
        return ((IHtmlElement)this).Name;
    }
}
