/*
 * Describes one element of a loaded HTML schema. Property values are stored by index in the base
 * class, and any value the element leaves null is read from its ElementType. That type also
 * supplies the element's children and attributes; without one the element reports none and counts
 * as a container. The description property holds a numeric id that the owning SchemaItem resolves.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
    internal class ElementInfo : BaseInfo, IHtmlElement
    {
        internal ElementType ElementType
        {
            get;
            set;
        }

        public override string this[int index]
        {
            get
            {
                string propVal = base[index];
                // The fallback uses the same index, and ElementType is built with the same
                // ElementPropertyNames table.
                if (propVal == null && this.ElementType != null)
                {
                    propVal = this.ElementType[index];
                }
                return propVal;
            }
        }

        public string Name
        {
            get { return GetPropertyValue(ElementProperty.Name); }
        }


        public IHtmlItemDescription Description
        {
            get
            {
                var descriptionString = GetPropertyValue(ElementProperty.Description);
                int descriptionIndex;
                // A null or non-numeric value returns the shared empty description instead of
                // throwing.
                if (Int32.TryParse(descriptionString, out descriptionIndex))
                {
                    return this.SchemaItem.GetDescriptionById(descriptionIndex);
                }
                return ItemDescription.EmptyDescription;
            }
        }

        internal ElementInfo(SchemaItem schemaItem)
            : base(ElementPropertyNames.PropertyNames, schemaItem)
        {
        }

        /// <summary>
        /// Reports false only when a type exists and all three hold: its IsEmpty is not exactly
        /// "true" (ordinal), it has no IsMap value, and it lists no child elements. E.g. a type
        /// with no IsEmpty, no IsMap and zero elements gives false; no type gives true.
        /// </summary>
        public bool IsContainer()
        {
            bool isContainer = true;
            if (this.ElementType != null)
            {
                string propVal = this.ElementType[(int)ElementTypeProperty.IsEmpty];
                if ((StringComparer.Ordinal.Compare(propVal, "true") != 0) &&
                    (this.ElementType[(int)ElementTypeProperty.IsMap] == null) &&
                    (this.ElementType.GetElements().Count == 0))
                {
                    isContainer = false;
                }
            }

            return isContainer;
        }

        public ICollection<IHtmlElement> GetChildren()
        {
            if (this.ElementType == null)
            {
                // A new empty list on each call when there is no type.
                return new List<IHtmlElement>();
            }

            return this.ElementType.GetElements();
        }

        public IHtmlElement GetChild(string pszChildName)
        {
            if (this.ElementType == null)
            {
                return null;
            }

            return this.ElementType.GetElement(pszChildName);
        }

        public ICollection<IHtmlAttribute> GetAttributes()
        {
            if (this.ElementType == null)
            {
                return new List<IHtmlAttribute>();
            }

            return this.ElementType.GetAttributes();
        }

        public IHtmlAttribute GetAttribute(string attrName)
        {
            if (this.ElementType == null)
            {
                return null;
            }

            return this.ElementType.GetAttribute(attrName);
        }

        public string GetPropertyValue(ElementProperty prop)
        {
            // Goes through the indexer, so the ElementType fallback also applies to Name.
            return this[(int)prop];
        }

        public IHtmlSchema GetSchemaItem()
        {
            return this.SchemaItem;
        }

        public bool PropertyValueEquals(ElementProperty prop, string value, bool ignoreCase)
        {
            // Two nulls compare equal; null against any string does not.
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return string.Equals(value, this.GetPropertyValue(prop), comparison);
        }

        public override string ToString()
        {
            return ((IHtmlElement)this).Name;
        }
    }
}
