/*
 * Represents a loaded schema as case-insensitive tables of elements, element and attribute types
 * and groups, plus nested schema items and a description cache. It also implements IHtmlElement,
 * so a schema can act as the root of the element tree. There its children are the top-level
 * elements, and every element-only feature returns null, false or an empty list. HTML version,
 * HTML and supplemental flags come from indexed string properties. Derived-type questions go to a
 * DerivedTypesHelper built over this schema.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
    internal class SchemaItem : BaseInfo, IHtmlSchema, IHtmlElement
    {
        /// <summary>
        /// Created in the constructor over this schema; answers GetDerivedTypes and IsDerivedFrom.
        /// </summary>
        private DerivedTypesHelper DerivedTypesHelper;

        public IDictionary<string, ElementInfo> ElementInfos { get; internal set; }

        public IDictionary<string, ElementType> ElementTypes { get; internal set; }

        public IDictionary<string, ElementGroup> ElementGroups { get; internal set; }

        public IDictionary<string, AttributeType> AttributeTypes { get; internal set; }

        public IDictionary<string, AttributeGroup> AttributeGroups { get; internal set; }

        public IList<SchemaItem> SchemaItems { get; internal set; }

        public DescriptionCache Descriptions { get; internal set; }

        public string SchemaFilePath { get; private set; }

        public string FileName
        {
            get { return SchemaFilePath; }
        }

        public string FriendlyName
        {
            get { return GetPropertyValue(SchemaItemProperty.FriendlyName); }
        }

        public string Uri
        {
            get { return GetPropertyValue(SchemaItemProperty.TargetNamespace); }
        }

        public int HtmlVersion
        {
            get
            {
                // Non-HTML schemas report 0 without reading HtmlFlavor.
                if (!((IHtmlSchema)this).IsHtmlSchema)
                {
                    return 0;
                }

                // The version is the first character of HtmlFlavor read as a digit, e.g. a flavor
                // starting with '5' gives 5. An HTML schema therefore needs a non-empty
                // HtmlFlavor: null or empty throws, and a non-digit first character gives a value
                // outside 0–9.
                return ((IHtmlSchema)this).GetPropertyValue(SchemaItemProperty.HtmlFlavor)[0] - '0';
            }
        }

        public bool IsHtmlSchema
        {
            get
            {
                string isHtmlSchemaString = GetPropertyValue(SchemaItemProperty.IsHtmlSchema);
                // A missing value means false; anything Boolean.Parse does not accept as true or
                // false makes it throw FormatException.
                return (isHtmlSchemaString != null && Boolean.Parse(isHtmlSchemaString));
            }
        }

        public bool IsSupplemental
        {
            get
            {
                string isSupplementalString = GetPropertyValue(SchemaItemProperty.IsSupplemental);
                return (isSupplementalString != null && Boolean.Parse(isSupplementalString));
            }
        }

        internal SchemaItem(string schemaFilePath = null)
            : base(SchemaItemPropertyNames.PropertyNames, null)
        {
            // All tables use case-insensitive keys, so name lookups ignore case.
            this.ElementInfos = new Dictionary<string, ElementInfo>(StringComparer.OrdinalIgnoreCase);
            this.ElementTypes = new Dictionary<string, ElementType>(StringComparer.OrdinalIgnoreCase);
            this.ElementGroups = new Dictionary<string, ElementGroup>(StringComparer.OrdinalIgnoreCase);
            this.AttributeTypes = new Dictionary<string, AttributeType>(StringComparer.OrdinalIgnoreCase);
            this.AttributeGroups = new Dictionary<string, AttributeGroup>(StringComparer.OrdinalIgnoreCase);
            this.SchemaItems = new List<SchemaItem>();
            this.DerivedTypesHelper = new DerivedTypesHelper(this);
            // Without a path, SchemaFilePath and Descriptions stay null, and GetDescriptionById
            // then returns the empty description.
            if (!String.IsNullOrEmpty(schemaFilePath))
            {
                this.SchemaFilePath = schemaFilePath;
                this.Descriptions = new DescriptionCache(schemaFilePath);
            }
        }

        public string GetPropertyValue(SchemaItemProperty mdpv)
        {
            return this[(int)mdpv];
        }

        public ICollection<IHtmlElement> GetTopLevelElements()
        {
            // A new list holding only this schema's own ElementInfos; elements of nested
            // SchemaItems are not included.
            List<IHtmlElement> topLevelElements = new List<IHtmlElement>();
            foreach (IHtmlElement element in this.ElementInfos.Values)
            {
                topLevelElements.Add(element);
            }

            return topLevelElements;
        }


        public IHtmlElement GetElementInfo(string name)
        {
            ElementInfo elementInfo = null;
            // Null for an unknown name.
            this.ElementInfos.TryGetValue(name, out elementInfo);
            return elementInfo;
        }

        public bool IsPropertyValueEqual(SchemaItemProperty mdpv, string value, bool ignoreCase)
        {
            string propVal = this[(int)mdpv];
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // A result of 0 means equal; two nulls compare equal.
            return (String.Compare(value, propVal, comparison) == 0);
        }

        public IHtmlItemDescription GetDescriptionById(int id)
        {
            if (this.Descriptions == null)
            {
                return ItemDescription.EmptyDescription;
            }

            return this.Descriptions.GetDescriptionById(id);
        }

        public ICollection<IHtmlElement> GetDerivedTypes(string typeName)
        {
            return this.DerivedTypesHelper.GetDerivedTypes(typeName);
        }

        public bool IsDerivedFrom(string qualTypeName, string baseQualTypeName)
        {
            return this.DerivedTypesHelper.IsDerivedFrom(qualTypeName, baseQualTypeName);
        }

        #region IHtmlElement explicit interface implementation

        /// <summary>
        /// As an element the schema has no name or description, always counts as a container and
        /// has no attributes or property values.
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
            // The children of the schema root are its top-level elements.
            return GetTopLevelElements();
        }

        IHtmlElement IHtmlElement.GetChild(String childName)
        {
            return GetElementInfo(childName);
        }

        ICollection<IHtmlAttribute> IHtmlElement.GetAttributes()
        {
            return new List<IHtmlAttribute>();
        }

        IHtmlAttribute IHtmlElement.GetAttribute(String attributeName)
        {
            return null;
        }

        String IHtmlElement.GetPropertyValue(ElementProperty propertyType)
        {
            return null;
        }

        IHtmlSchema IHtmlElement.GetSchemaItem()
        {
            return this;
        }

        bool IHtmlElement.PropertyValueEquals(ElementProperty eipv, string value, bool ignoreCase)
        {
            return false;
        }

        #endregion
    }
}
