/*
 * Models an element's content model: the attributes and child elements it accepts, held directly
 * or through referenced element groups and attribute groups, all keyed case-insensitively. It uses
 * the same name table as SchemaElement, so a slot index means the same thing on both.
 * SchemaElement relies on this when it falls back to its scope's values. The lookup methods check
 * direct entries first and then walk the groups.
 */
using System.Collections.Generic;
using Renvilia.VisualStudio.Html.Schemas;
using System;

internal sealed class ElementScope : PropertyBag
{
    /// <summary>
    /// The two group maps are filled by ResolveReferences from names recorded while reading.
    /// </summary>
    IDictionary<string, AttributeGroup> _attributeGroups;
    IDictionary<string, SchemaAttribute> _attributes;
    IDictionary<string, ElementGroup> _elementDefinitions;
    IDictionary<string, SchemaElement> _elements;

    internal ElementScope(HtmlSchema schema)
        : base(AttributeNameTable.AttributeNames, schema)
    {
        this.SetAttributeGroups(new Dictionary<string, AttributeGroup>(StringComparer.OrdinalIgnoreCase));
        this.SetAttributes(new Dictionary<string, SchemaAttribute>(StringComparer.OrdinalIgnoreCase));
        this.SetElementDefinitions(new Dictionary<string, ElementGroup>(StringComparer.OrdinalIgnoreCase));
        this.SetElements(new Dictionary<string, SchemaElement>(StringComparer.OrdinalIgnoreCase));
    }

    internal IDictionary<string, AttributeGroup> GetAttributeGroups()
    {
        return this._attributeGroups;
    }

    private void SetAttributeGroups(IDictionary<string, AttributeGroup> value)
    {
        this._attributeGroups = value;
    }

    internal IDictionary<string, SchemaAttribute> GetAttributes()
    {
        return this._attributes;
    }

    private void SetAttributes(IDictionary<string, SchemaAttribute> value)
    {
        this._attributes = value;
    }

    internal IDictionary<string, ElementGroup> GetElementDefinitions()
    {
        return this._elementDefinitions;
    }

    private void SetElementDefinitions(IDictionary<string, ElementGroup> value)
    {
        this._elementDefinitions = value;
    }

    internal IDictionary<string, SchemaElement> GetElements()
    {
        return this._elements;
    }

    private void SetElements(IDictionary<string, SchemaElement> value)
    {
        this._elements = value;
    }

    internal IList<IHtmlElement> GetChildElements()
    {
        List<IHtmlElement> elements = new List<IHtmlElement>();
        // Direct children come first, then each group's elements in dictionary order; duplicates
        // are not removed.
        foreach (var element in this.GetElements().Values)
        {
            elements.Add(element);
        }

        foreach (var group in this.GetElementDefinitions().Values)
        {
            var children = group.GetAllElements();
            elements.AddRange(children);
        }

        return elements;
    }

    internal SchemaElement FindElement(string name)
    {
        SchemaElement element = null;

        // A direct match wins. Otherwise the first group that returns non-null is used, and null
        // means no match anywhere.
        if (!this.GetElements().TryGetValue(name, out element))
        {
            foreach (var group in this.GetElementDefinitions().Values)
            {
                element = group.FindElement(name);

                if (element != null)
                    break;
            }
        }

        return element;
    }

    internal IList<IHtmlAttribute> GetAllAttributes()
    {
        List<IHtmlAttribute> attributes = new List<IHtmlAttribute>();
        // Flattens the same way as for elements: own attributes first, then every attribute
        // group's complete list, which includes its nested subgroups.
        attributes.AddRange(this.GetAttributes().Values);

        foreach (var group in this.GetAttributeGroups().Values)
        {
            attributes.AddRange(group.GetAllAttributes());
        }

        return attributes;
    }

    internal SchemaAttribute FindAttribute(string name)
    {
        SchemaAttribute attribute = null;

        // Uses the same precedence as FindElement, with attribute groups searched recursively
        // through their subgroups.
        if (!this.GetAttributes().TryGetValue(name, out attribute))
        {
            foreach (var group in this.GetAttributeGroups().Values)
            {
                attribute = group.FindAttribute(name);

                if (attribute != null)
                    break;
            }
        }

        return attribute;
    }
}
