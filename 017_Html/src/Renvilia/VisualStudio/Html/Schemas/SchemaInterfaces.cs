/*
 * Defines the read-only contracts for navigating a loaded schema: a schema contains elements,
 * elements have child elements and attributes, and attributes have allowed values. IHtmlSchema
 * extends IHtmlElement, so a schema can be walked like an element. IHtmlSchemaFile describes the
 * listing entries that Manager.EnumerateSchemas yields.
 */
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Schemas
{
    public interface IHtmlAttribute
    {
        string Name { get; }
        IHtmlItemDescription Description { get; }
        ICollection<IHtmlAttributeValue> GetValues();
        IHtmlAttributeValue GetValue(string value);
        bool IsExclusive();
        string GetPropertyValue(AttributeProperty prop);
        /// <summary>
        /// Here a true flag means case is ignored.
        /// </summary>
        bool PropertyValueEquals(AttributeProperty prop, string value, bool ignoreCase);
    }

    public interface IHtmlAttributeValue
    {
        string Value { get; }
        IHtmlItemDescription Description { get; }
        string GetPropertyValue(AttributeValueProperty avipv);
        bool IsPropertyValueEqual(AttributeValueProperty avipv, string value, bool ignoreCase);
    }

    public interface IHtmlElement
    {
        string Name { get; }
        IHtmlItemDescription Description { get; }
        string GetPropertyValue(ElementProperty prop);
        bool PropertyValueEquals(ElementProperty prop, string value, bool ignoreCase);
        bool IsContainer();
        ICollection<IHtmlElement> GetChildren();
        IHtmlElement GetChild(string name);
        ICollection<IHtmlAttribute> GetAttributes();
        IHtmlAttribute GetAttribute(string name);
        IHtmlSchema GetSchemaItem();
    }

    public interface IHtmlItemDescription
    {
        string Description { get; }
        string Url { get; }
    }

    /// <summary>
    /// Because it inherits IHtmlElement, a schema has two GetPropertyValue overloads. The enum type
    /// of the argument chooses between them.
    /// </summary>
    public interface IHtmlSchema : IHtmlElement
    {
        string FileName { get; }
        string FriendlyName { get; }
        bool IsHtmlSchema { get; }
        string Uri { get; }
        int HtmlVersion { get; }
        bool IsSupplemental { get; }
        string GetPropertyValue(SchemaItemProperty propertyType);
        ICollection<IHtmlElement> GetTopLevelElements();
        IHtmlElement GetElementInfo(string name);
        /// <summary>
        /// The flag's meaning is inverted compared with the element and attribute methods: true
        /// here requests a case-sensitive comparison.
        /// </summary>
        bool IsPropertyValueEqual(SchemaItemProperty propertyType, string value, bool caseSensitive);
        IHtmlItemDescription GetDescriptionById(int id);
    }

    public interface IHtmlSchemaFile
    {
        string File { get; }
        string Name { get; }
        string FriendlyName { get; }
        bool IsMobile { get; }
        bool IsNonBrowseable { get; }
        bool IsSupplemental { get; }
    }
}
