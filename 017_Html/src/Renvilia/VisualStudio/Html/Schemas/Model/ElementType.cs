/*
 * Holds a content model shared by schema elements: directly declared child elements and
 * attributes, plus named groups of each. Lookups by name are case-insensitive. They try the direct
 * entries first, then each group, and return the first match. The list methods build a new list
 * from the direct entries followed by the entries of every group.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using System.Collections;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
    internal class ElementType : BaseInfo
    {
        internal IDictionary<string, AttributeGroup> AttributeGroups { get; private set; }

        internal IDictionary<string, AttributeInfo> AttributeInfos { get; private set; }

        internal IDictionary<string, ElementGroup> ElementGroups { get; private set; }

        internal IDictionary<string, ElementInfo> ElementInfos { get; private set; }

        internal ElementType(SchemaItem schemaItem)
            : base(ElementPropertyNames.PropertyNames, schemaItem)
        {
            // Case-insensitive keys make 'DIV' and 'div' the same entry.
            AttributeGroups = new Dictionary<string, AttributeGroup>(StringComparer.OrdinalIgnoreCase);
            AttributeInfos = new Dictionary<string, AttributeInfo>(StringComparer.OrdinalIgnoreCase);
            ElementGroups = new Dictionary<string, ElementGroup>(StringComparer.OrdinalIgnoreCase);
            ElementInfos = new Dictionary<string, ElementInfo>(StringComparer.OrdinalIgnoreCase);
        }

        internal IList<IHtmlElement> GetElements()
        {
            // Direct elements come first, then each group's elements in dictionary enumeration
            // order; an element reachable through two groups appears twice.
            List<IHtmlElement> specifiedElements = new List<IHtmlElement>();
            foreach (IHtmlElement elementInfo in this.ElementInfos.Values)
            {
                specifiedElements.Add(elementInfo);
            }

            foreach (ElementGroup elementGroup in this.ElementGroups.Values)
            {
                IList<ElementInfo> childElements = elementGroup.GetElements();
                specifiedElements.AddRange(childElements);
            }

            return specifiedElements;
        }

        internal ElementInfo GetElement(string elemName)
        {
            ElementInfo elementInfo = null;
            // A failed TryGetValue leaves null, so with no groups, or no group that knows the
            // name, the result is null; otherwise the first group returning non-null wins.
            if (!this.ElementInfos.TryGetValue(elemName, out elementInfo))
            {
                foreach (ElementGroup elementGroup in this.ElementGroups.Values)
                {
                    elementInfo = elementGroup.GetElement(elemName);
                    if (elementInfo != null)
                    {
                        break;
                    }
                }
            }

            return elementInfo;
        }

        internal IList<IHtmlAttribute> GetAttributes()
        {
            List<IHtmlAttribute> attrs = new List<IHtmlAttribute>();
            attrs.AddRange(AttributeInfos.Values);
            foreach (AttributeGroup attrGroup in this.AttributeGroups.Values)
            {
                attrs.AddRange(attrGroup.GetAttributes());
            }
            return attrs;
        }

        internal AttributeInfo GetAttribute(String attrName)
        {
            AttributeInfo attrInfo = null;
            // Same search order as GetElement: direct attributes first, then groups until one
            // returns non-null.
            if (!this.AttributeInfos.TryGetValue(attrName, out attrInfo))
            {
                foreach (AttributeGroup attrGroup in this.AttributeGroups.Values)
                {
                    attrInfo = attrGroup.GetAttribute(attrName);
                    if (attrInfo != null)
                    {
                        break;
                    }
                }
            }
            return attrInfo;
        }
    }
}
