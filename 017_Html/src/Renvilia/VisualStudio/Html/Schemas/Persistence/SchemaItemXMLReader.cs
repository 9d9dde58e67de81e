/*
 * Builds a SchemaItem from an XSD-style XML document by overriding the section-reading hooks of
 * SchemaItemReaderBase. The constructor loads the document and keeps its top-level "xsd:schema"
 * element. ReadHeader copies that element's attributes into SchemaItem and registers its xmlns
 * prefixes, and every later XPath query that uses the "xsd:" prefix depends on that. Each section
 * reader copies XML attributes into the matching model object's slots by name. References by name
 * (ref, type, group and attributeGroup) are not resolved here; they are queued in UnsatisifedLinks
 * together with the object that holds them.
 */
using Renvilia.VisualStudio.Html.Schemas.Model;

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Renvilia.VisualStudio.Html.Schemas.Persistence
{
	internal class SchemaItemXMLReader : SchemaItemReaderBase
	{
		/// <summary>
		/// Starts empty and gets prefixes only from ReadHeader, so XPath queries run before it
		/// throw for the undefined "xsd" prefix.
		/// </summary>
		private XmlNamespaceManager _nsmgr;

		private XmlElement _rootElement;

		/// <summary>
		/// A null stream means the document is loaded from path; with a stream, path is only passed
		/// to the base. The root is the first top-level node named exactly "xsd:schema", and
		/// _rootElement stays null if none matches.
		/// </summary>
		private SchemaItemXMLReader(string path, Stream s)
			: base(path)
		{
			XmlDocument xmlDocument = new XmlDocument();
			if (s == null)
			{
				xmlDocument.Load(path);
			}
			else
			{
				xmlDocument.Load(s);
			}
			_nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
			foreach (XmlNode childNode in xmlDocument.ChildNodes)
			{
				if (childNode.Name == "xsd:schema")
				{
					_rootElement = (childNode as XmlElement);
					break;
				}
			}
		}

		internal static SchemaItem Read(string path)
		{
			return Read(path, null);
		}

		/// <summary>
		/// Each call uses a new reader, so no namespace or root state carries over between
		/// documents.
		/// </summary>
		internal static SchemaItem Read(string path, Stream s)
		{
			return new SchemaItemXMLReader(path, s).Read();
		}

		protected override void ReadHeader()
		{
			foreach (XmlAttribute attribute in _rootElement.Attributes)
			{
				// Names are lowercased first, so "xmlns:XSD" registers the prefix "xsd".
				string curAttrName = attribute.Name.ToLowerInvariant();
				string attrValue = attribute.Value;
				if (curAttrName.StartsWith("xmlns", StringComparison.Ordinal))
				{
					if (curAttrName.StartsWith("xmlns:", StringComparison.Ordinal))
					{
						string prefix = curAttrName.Substring(6);
						_nsmgr.AddNamespace(prefix, attrValue);
					}
					else if (curAttrName == "xmlns")
					{
						_nsmgr.AddNamespace("", attrValue);
					}
				}
				// Every header attribute, xmlns ones included, is also stored in the SchemaItem
				// slot whose name matches it, ignoring case.
				int propertyIndex = Array.FindIndex(SchemaItemPropertyNames.PropertyNames, (string s) => string.Compare(curAttrName, s, StringComparison.OrdinalIgnoreCase) == 0);
				base.SchemaItem[propertyIndex] = attrValue;
			}
		}

		protected override void ReadSchemaItems()
		{
			// Only direct xsd:include children are followed, and each must carry schemaLocation.
			// Its value goes to the inherited ReadSchemaItem.
			foreach (XmlNode item in _rootElement.SelectNodes("./xsd:include", _nsmgr))
			{
				string value = (item as XmlElement).Attributes["schemaLocation"].Value;
				ReadSchemaItem(value);
			}
		}

		protected override void ReadElementInfos(IDictionary<string, ElementInfo> elemInfos)
		{
			// Top-level elements have no container, so a top-level ref link carries null as its
			// container.
			foreach (XmlNode item in _rootElement.SelectNodes("./xsd:element", _nsmgr))
			{
				ReadElementInfo(elemInfos, item, null);
			}
		}

		protected override void ReadAttributeTypes()
		{
			// Each top-level simpleType is stored in AttributeTypes under the value in its slot 2.
			foreach (XmlNode item in _rootElement.SelectNodes("./xsd:simpleType", _nsmgr))
			{
				AttributeType attributeType = ReadAttributeType(item);
				string key = attributeType.Attributes[2];
				base.SchemaItem.AttributeTypes[key] = attributeType;
			}
		}

		private void ReadElementInfo(IDictionary<string, ElementInfo> elemInfos, XmlNode curNode, BaseInfo container)
		{
			// A ref element defines nothing. Only the link is queued, against the container, and
			// elemInfos is left unchanged.
			XmlAttribute xmlAttribute = curNode.Attributes["ref"];
			if (xmlAttribute != null)
			{
				string name = xmlAttribute.Value;
				base.UnsatisifedLinks.Add(new UnsatisfiedLink(container, name, LinkType.ELEMENT_REF));
				return;
			}
			ElementInfo elementInfo = ReadAttributes(curNode, elemInfos, new ElementInfo(base.SchemaItem));
			// When slot 5 holds a type reference, the element is linked to that named type and any
			// inline complexType is not read.
			string text = elementInfo.Attributes[5];
			if (text != null)
			{
				base.UnsatisifedLinks.Add(new UnsatisfiedLink(elementInfo, text, LinkType.ELEMENT_TYPE));
				return;
			}
			// Otherwise an inline complexType, if present, becomes the element's own ElementType.
			XmlNode complexTypeNode = curNode.SelectSingleNode("./xsd:complexType", _nsmgr);
			if (complexTypeNode != null)
			{
				elementInfo.ElementType = ReadElementType(complexTypeNode);
			}
		}

		private void ReadAttributeInfo(IDictionary<string, AttributeInfo> attrInfos, XmlNode xmlAttrNode)
		{
			AttributeInfo attributeInfo = ReadAttributes(xmlAttrNode, attrInfos, new AttributeInfo(base.SchemaItem));
			// Follows the same pattern as elements: a reference in slot 3 queues an ATTRIBUTE_TYPE
			// link; otherwise an inline simpleType is parsed.
			string text = attributeInfo.Attributes[3];
			if (text != null)
			{
				base.UnsatisifedLinks.Add(new UnsatisfiedLink(attributeInfo, text, LinkType.ATTRIBUTE_TYPE));
				return;
			}
			XmlNode simpleTypeNode = xmlAttrNode.SelectSingleNode("./xsd:simpleType", _nsmgr);
			if (simpleTypeNode != null)
			{
				attributeInfo.AttributeType = ReadAttributeType(simpleTypeNode);
			}
		}

		protected ElementType ReadElementType(XmlNode complexTypeNode)
		{
			ElementType elementType = ReadAttributes(complexTypeNode, new ElementType(base.SchemaItem));
			ReadElementTypeChildren(complexTypeNode, elementType);
			return elementType;
		}

		private void ReadElementTypeChildren(XmlNode parentNode, ElementType elemType)
		{
			// Cases match the literal qualified name, so the document must itself use the "xsd"
			// prefix. Children with any other name, including text and comment nodes, are skipped
			// along with their descendants.
			foreach (XmlNode childNode in parentNode.ChildNodes)
			{
				string name = childNode.Name;
				if (name == null)
				{
					continue;
				}
				switch (name)
				{
				case "xsd:attribute":
					ReadAttributeInfo(elemType.AttributeInfos, childNode);
					break;
				case "xsd:group":
				{
					// Group references must carry a ref attribute. They are queued against the
					// type rather than expanded.
					XmlAttribute xmlAttribute = childNode.Attributes["ref"];
					string refName = xmlAttribute.Value;
					UnsatisifedLinks.Add(new UnsatisfiedLink(elemType, refName, LinkType.ELEMENT_GROUP_REF));
					break;
				}
				case "xsd:attributeGroup":
				{
					XmlAttribute xmlAttribute = childNode.Attributes["ref"];
					string refName = xmlAttribute.Value;
					UnsatisifedLinks.Add(new UnsatisfiedLink(elemType, refName, LinkType.ATTRIBUTE_GROUP_REF));
					break;
				}
				case "xsd:element":
					ReadElementInfo(elemType.ElementInfos, childNode, elemType);
					break;
				// A choice is flattened: its children are read into the same type as if they were
				// direct children.
				case "xsd:choice":
					ReadElementTypeChildren(childNode, elemType);
					break;
				}
			}
		}

		protected override void ReadElementTypes()
		{
			foreach (XmlNode item in _rootElement.SelectNodes("./xsd:complexType", _nsmgr))
			{
				ElementType elementType = ReadElementType(item);
				// Each top-level complexType is stored in ElementTypes under its slot 4.
				string key = elementType.Attributes[4];
				base.SchemaItem.ElementTypes[key] = elementType;
			}
		}

		protected override void ReadElementGroups()
		{
			foreach (XmlNode item in _rootElement.SelectNodes("./xsd:group", _nsmgr))
			{
				ElementGroup elementGroup = ReadAttributes(item, base.SchemaItem.ElementGroups, new ElementGroup(base.SchemaItem));
				// Only the group's xsd:choice is read, so each group needs one. Element
				// definitions and group refs inside it are handled, and other children are
				// skipped.
				foreach (XmlNode childNode in item.SelectSingleNode("./xsd:choice", _nsmgr).ChildNodes)
				{
					string name = childNode.Name;
					if (name == null)
					{
						continue;
					}
					switch (name)
					{
					case "xsd:element":
						ReadElementInfo(elementGroup.ElementInfos, childNode, elementGroup);
						break;
					case "xsd:group":
					{
						XmlAttribute xmlAttribute = childNode.Attributes["ref"];
						string refName = xmlAttribute.Value;
						UnsatisifedLinks.Add(new UnsatisfiedLink(elementGroup, refName, LinkType.ELEMENT_GROUP_REF));
						break;
					}
					}
				}
			}
		}

		private AttributeType ReadAttributeType(XmlNode simpleTypeNode)
		{
			AttributeType attributeType = ReadAttributes(simpleTypeNode, new AttributeType(base.SchemaItem));
			XmlNode xmlNode = simpleTypeNode;
			// With a union, values come from the first nested simpleType and Exclusive stays
			// false, so other values are also accepted. Without a union, Exclusive starts as true.
			XmlElement xmlElement = simpleTypeNode.SelectSingleNode("./xsd:union/xsd:simpleType", _nsmgr) as XmlElement;
			if (xmlElement != null)
			{
				xmlNode = xmlElement;
			}
			else
			{
				attributeType.Exclusive = true;
			}
			XmlNodeList xmlNodeList = xmlNode.SelectNodes("./xsd:restriction/xsd:enumeration", _nsmgr);
			foreach (XmlNode item in xmlNodeList)
			{
				AttributeValueInfo attributeValueInfo = ReadAttributes(item as XmlElement, new AttributeValueInfo(base.SchemaItem));
				// Values are keyed by slot 0, ignoring case, so "Left" and "left" keep only the
				// later one.
				string value = attributeValueInfo[0];
				attributeType.Values[value] = attributeValueInfo;
			}
			// An exclusive type is reset to whether it has any enumeration. A restriction with
			// three enumerations stays true, and one with none becomes false.
			if (attributeType.Exclusive)
			{
				attributeType.Exclusive = (attributeType.Values.Count > 0);
			}
			return attributeType;
		}

		protected override void ReadAttributeGroups()
		{
			foreach (XmlNode item in _rootElement.SelectNodes("./xsd:attributeGroup", _nsmgr))
			{
				AttributeGroup attributeGroup = ReadAttributes(item, base.SchemaItem.AttributeGroups, new AttributeGroup(base.SchemaItem));
				// Unlike element groups, children are read directly from the attributeGroup node,
				// with no choice wrapper.
				foreach (XmlNode childNode in item.ChildNodes)
				{
					string name = childNode.Name;
					if (name == null)
					{
						continue;
					}
					switch (name)
					{
					case "xsd:attribute":
						ReadAttributeInfo(attributeGroup.AttributeInfos, childNode);
						break;
					case "xsd:attributeGroup":
					{
						XmlAttribute xmlAttribute = childNode.Attributes["ref"];
						string refName = xmlAttribute.Value;
						UnsatisifedLinks.Add(new UnsatisfiedLink(attributeGroup, refName, LinkType.ATTRIBUTE_GROUP_REF));
						break;
					}
					}
				}
			}
		}

		/// <summary>
		/// Adds t to container under its "name" property by key assignment, so a repeated name
		/// takes the place of the earlier entry, and a missing (null) name is rejected by the
		/// dictionary.
		/// </summary>
		private T ReadAttributes<T>(XmlNode xmlNode, IDictionary<string, T> container, T t) where T : BaseInfo
		{
			ReadAttributes(xmlNode, t);
			int nameIndex = Array.FindIndex(t.AttributeNames, (string s) => string.Compare(s, "name", StringComparison.OrdinalIgnoreCase) == 0);
			container[t[nameIndex]] = t;
			return t;
		}

		private T ReadAttributes<T>(XmlNode xmlNode, T t) where T : BaseInfo
		{
			// Each XML attribute is matched to t.AttributeNames, ignoring case. Every attribute
			// needs a slot, because an unmatched name gives index -1, which the slot array
			// rejects.
			foreach (XmlAttribute attribute in xmlNode.Attributes)
			{
				string attrName = attribute.Name.ToLowerInvariant();
				string value = attribute.Value;
				int propertyIndex = Array.FindIndex(t.AttributeNames, (string s) => string.Compare(s, attrName, StringComparison.OrdinalIgnoreCase) == 0);
				t[propertyIndex] = value;
			}
			return t;
		}
	}
}
