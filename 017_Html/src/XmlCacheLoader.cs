/*
 * Builds an HtmlSchema from an XML document read from a stream, or from the path when no stream is
 * given. The constructor loads the document and keeps its matching top-level element. The base
 * ReadSchema then calls the protected read overrides, which query that element with XPath through
 * a namespace manager filled from its attributes. Attributes of each node are copied into
 * PropertyBag slots by matching names, and named items go into dictionaries keyed by their name
 * slot. References by name are not resolved here but queued as PendingBinding entries, so an item
 * may refer to one defined later in the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

internal sealed class XmlCacheLoader : SchemaReaderBase
{
    private XmlNamespaceManager m_namespaceManager;

    private XmlElement m_element;

    private XmlCacheLoader(string path, Stream stream) : 
            base(path)
    {
        XmlDocument xmlDocument = new XmlDocument();
        // With no resolver, external DTDs and entities referenced by the document are not fetched.
        xmlDocument.XmlResolver = null;
        if (stream == null)
        {
            xmlDocument.Load(path);
        }
        else
        {
            xmlDocument.Load(stream);
        }

        m_namespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
        foreach (XmlNode xmlNode in xmlDocument.ChildNodes)
        {
            // Only the first top-level node with this name is kept. If none matches, m_element
            // stays null and the read methods fail on it.
            if (xmlNode.Name == ResourceStrings.DecodeString(233567089))
            {
                m_element = xmlNode as XmlElement;
                break;
            }
        }
    }

    internal static HtmlSchema LoadXml(string path)
    {
        return LoadXml(path, null);
    }

    internal static HtmlSchema LoadXml(string path, Stream stream)
    {
        XmlCacheLoader loader = new XmlCacheLoader(path, stream);
        return loader.ReadSchema();
    }

    protected override void ReadHeader()
    {
        foreach (XmlAttribute xmlAttribute in m_element.Attributes)
        {
            // Names are lowercased so the header match against KnownNames and the checks below
            // ignore case in the document.
            string key = xmlAttribute.Name.ToLowerInvariant();
            string value = xmlAttribute.Value;
            if (key.StartsWith(ResourceStrings.DecodeString(233567072), StringComparison.Ordinal) &&
                key.StartsWith(ResourceStrings.DecodeString(233567084), StringComparison.Ordinal))
            {
                // Drops the first six characters and registers the rest of the name as a prefix
                // bound to the attribute value, so XPath queries through m_namespaceManager can
                // use it.
                string prefix = key.Substring(6);
                m_namespaceManager.AddNamespace(prefix, value);
            }
            else if (key == ResourceStrings.DecodeString(233567072))
            {
                // The exact name binds the value to the empty prefix.
                m_namespaceManager.AddNamespace(string.Empty, value);
            }

            // Every header attribute, namespace ones included, is also stored on the schema at its
            // KnownNames position; a name missing from the list gives index -1.
            int index = Array.FindIndex(KnownNames.nameList, (string name) => name == key);
            GetSchema().SetValue(index, value);
        }
    }

    protected override void ReadIncludes()
    {
        foreach (XmlNode includeNode in m_element.SelectNodes(ResourceStrings.DecodeString(233567067), m_namespaceManager))
        {
            XmlElement includeElement = includeNode as XmlElement;
            // Each include is loaded through the base from the value of one named attribute; a
            // node without that attribute throws here.
            string value = includeElement.Attributes[ResourceStrings.DecodeString(233567055)].Value;
            LoadInclude(value);
        }
    }

    protected override void ReadElements(IDictionary<string, SchemaElement> elements)
    {
        foreach (XmlNode elementNode in m_element.SelectNodes(ResourceStrings.DecodeString(233566882), m_namespaceManager))
        {
            // Top-level elements have no owner, so a reference-only element here queues a binding
            // with a null target.
            ReadElement(elements, elementNode, null);
        }
    }

    protected override void ReadDataTypes()
    {
        foreach (XmlNode typeNode in m_element.SelectNodes(ResourceStrings.DecodeString(233566870), m_namespaceManager))
        {
            AttributeSet attributeSet = ReadAttributeSet(typeNode);
            // Data types are keyed by the set's third value slot, so a later type with the same
            // name replaces the earlier one.
            string name = attributeSet.GetValues2()[2];
            GetSchema().GetDataTypes()[name] = attributeSet;
        }
    }

    private void ReadElement(IDictionary<string, SchemaElement> elements, XmlNode node, PropertyBag owner)
    {
        // Handles three forms. A reference adds no element and queues a binding so the owner
        // receives the named element later. An element naming a scope is registered and its scope
        // is bound later. Otherwise the scope is read from the nested scope node.
        XmlAttribute refAttribute = node.Attributes[ResourceStrings.DecodeString(233566863)];
        if (refAttribute != null)
        {
            string referenceName = refAttribute.Value;
            GetPendingReferences().Add(new PendingBinding(owner, referenceName, ReferenceKind.Element));
            return;
        }

        // The element is registered under its name slot before its scope is known, so a duplicate
        // name replaces the earlier entry.
        SchemaElement element = AddNamedItem<SchemaElement>(node, elements, new SchemaElement(GetSchema()));
        string scopeName = element.GetValues2()[5];
        if (scopeName != null)
        {
            GetPendingReferences().Add(new PendingBinding(element, scopeName, ReferenceKind.Scope));
            return;
        }

        XmlNode scopeNode = node.SelectSingleNode(ResourceStrings.DecodeString(233566969), m_namespaceManager);
        element.SetScope(ReadScope(scopeNode));
    }

    private void ReadAttribute(IDictionary<string, SchemaAttribute> attributes, XmlNode node)
    {
        SchemaAttribute attribute = AddNamedItem<SchemaAttribute>(node, attributes, new SchemaAttribute(GetSchema()));
        // An attribute naming a type in slot 3 is bound to a shared attribute set later. Otherwise
        // an inline type node, if present, is read; without either, the attribute keeps no set.
        string typeName = attribute.GetValues2()[3];
        if (typeName != null)
        {
            GetPendingReferences().Add(new PendingBinding(attribute, typeName, ReferenceKind.AttributeSet));
            return;
        }

        XmlNode typeNode = node.SelectSingleNode(ResourceStrings.DecodeString(233566870), m_namespaceManager);
        if (typeNode != null)
        {
            attribute.SetAttributeSet(ReadAttributeSet(typeNode));
        }
    }

    protected ElementScope ReadScope(XmlNode node)
    {
        // Scope properties come from the node's own attributes, and then its children fill the
        // scope's attributes, elements and group references.
        ElementScope scope = ReadProperties<ElementScope>(node, new ElementScope(GetSchema()));
        ReadScopeContent(node, scope);
        return scope;
    }

    private void ReadScopeContent(XmlNode node, ElementScope scope)
    {
        // Children are dispatched by name: attribute definitions, element-group and
        // attribute-group references, nested elements, and one wrapper name whose content is read
        // into the same scope. Any other node, such as text or comments, is skipped.
        foreach (XmlNode child in node.ChildNodes)
        {
            string name = child.Name;
            if (name != null)
            {
                if (!(name == ResourceStrings.DecodeString(233566929)))
                {
                    if (!(name == ResourceStrings.DecodeString(233566917)))
                    {
                        if (!(name == ResourceStrings.DecodeString(233566773)))
                        {
                            if (!(name == ResourceStrings.DecodeString(233566764)))
                            {
                                if (name == ResourceStrings.DecodeString(233566750))
                                {
                                    ReadScopeContent(child, scope);
                                }
                            }
                            else
                            {
                                // Nested elements get the scope as owner, so a reference among
                                // them binds to this scope.
                                ReadElement(scope.GetElements(), child, scope);
                            }
                        }
                        else
                        {
                            string groupName = child.Attributes[ResourceStrings.DecodeString(233566863)].Value;
                            GetPendingReferences().Add(new PendingBinding(scope, groupName, ReferenceKind.AttributeGroup));
                        }
                    }
                    else
                    {
                        string groupName = child.Attributes[ResourceStrings.DecodeString(233566863)].Value;
                        GetPendingReferences().Add(new PendingBinding(scope, groupName, ReferenceKind.ElementGroup));
                    }
                }
                else
                {
                    ReadAttribute(scope.GetAttributes(), child);
                }
            }
        }
    }

    protected override void ReadScopes()
    {
        foreach (XmlNode scopeNode in m_element.SelectNodes(ResourceStrings.DecodeString(233566969), m_namespaceManager))
        {
            ElementScope scope = ReadScope(scopeNode);
            string name = scope.GetValues2()[4];
            GetSchema().GetScopes()[name] = scope;
        }
    }

    protected override void ReadElementDefinitions()
    {
        // Each element group is registered by name, and then its single content child is walked
        // for nested elements and element-group references; other children are ignored.
        foreach (XmlNode groupNode in m_element.SelectNodes(ResourceStrings.DecodeString(233566833), m_namespaceManager))
        {
            ElementGroup group = AddNamedItem<ElementGroup>(groupNode, GetSchema().GetElementDefinitions(), new ElementGroup(GetSchema()));
            XmlNode contentNode = groupNode.SelectSingleNode(ResourceStrings.DecodeString(233566819), m_namespaceManager);
            foreach (XmlNode child in contentNode.ChildNodes)
            {
                string name = child.Name;
                if (name != null)
                {
                    if (!(name == ResourceStrings.DecodeString(233566764)))
                    {
                        if (name == ResourceStrings.DecodeString(233566917))
                        {
                            string groupName = child.Attributes[ResourceStrings.DecodeString(233566863)].Value;
                            GetPendingReferences().Add(new PendingBinding(group, groupName, ReferenceKind.ElementGroup));
                        }
                    }
                    else
                    {
                        ReadElement(group.GetElements(), child, group);
                    }
                }
            }
        }
    }

    private AttributeSet ReadAttributeSet(XmlNode node)
    {
        // When a values wrapper child exists, values are read from it and exclusivity is left as
        // the properties set it. Without a wrapper, values are looked for directly under the node
        // and the set starts exclusive.
        AttributeSet attributeSet = ReadProperties<AttributeSet>(node, new AttributeSet(GetSchema()));
        XmlNode containerNode = node;
        XmlNode valuesNode = node.SelectSingleNode(ResourceStrings.DecodeString(233566804), m_namespaceManager);
        if (valuesNode != null)
        {
            containerNode = valuesNode;
        }
        else
        {
            attributeSet.SetIsExclusive(true);
        }

        XmlNodeList valueNodes = containerNode.SelectNodes(ResourceStrings.DecodeString(233569719), m_namespaceManager);
        foreach (XmlNode valueNode in valueNodes)
        {
            SchemaAttributeValue attributeValue = ReadProperties<SchemaAttributeValue>(valueNode as XmlElement, new SchemaAttributeValue(GetSchema()));
            // Values are keyed by slot 0, so a repeated value name keeps the last one.
            string valueName = attributeValue.GetValue2(0);
            attributeSet.GetAttributes()[valueName] = attributeValue;
        }

        // A wrapper-less set stays exclusive only if it found at least one value: three values
        // give true, none gives false.
        if (attributeSet.GetIsExclusive())
        {
            attributeSet.SetIsExclusive(attributeSet.GetAttributes().Count > 0);
        }

        return attributeSet;
    }

    protected override void ReadAttributeGroups()
    {
        foreach (XmlNode groupNode in m_element.SelectNodes(ResourceStrings.DecodeString(233569695), m_namespaceManager))
        {
            AttributeGroup group = AddNamedItem<AttributeGroup>(groupNode, GetSchema().GetAttributeGroups(), new AttributeGroup(GetSchema()));
            // Inside an attribute group, attribute definitions are read into the group and
            // attribute-group references are queued; other children are ignored.
            foreach (XmlNode child in groupNode.ChildNodes)
            {
                string name = child.Name;
                if (name != null)
                {
                    if (!(name == ResourceStrings.DecodeString(233566929)))
                    {
                        if (name == ResourceStrings.DecodeString(233566773))
                        {
                            string groupName = child.Attributes[ResourceStrings.DecodeString(233566863)].Value;
                            GetPendingReferences().Add(new PendingBinding(group, groupName, ReferenceKind.AttributeGroup));
                        }
                    }
                    else
                    {
                        ReadAttribute(group.GetAttributes(), child);
                    }
                }
            }
        }
    }

    private T AddNamedItem<T>(XmlNode element, IDictionary<string, T> dict, T item) where T : PropertyBag
    {
        ReadProperties<T>(element, item);
        // The dictionary key is the value in the slot whose name matches IsNameKey's fixed key,
        // ignoring case.
        int index = Array.FindIndex(item.GetNames(), IsNameKey<T>);
        dict[item.GetValue2(index)] = item;
        return item;
    }

    private T ReadProperties<T>(XmlNode element, T item) where T : PropertyBag
    {
        foreach (XmlAttribute xmlAttribute in element.Attributes)
        {
            string attributeName = xmlAttribute.Name.ToLowerInvariant();
            string value = xmlAttribute.Value;
            // Matching is ordinal and ignores case. An XML attribute with no matching property
            // name gives index -1 to SetValue.
            int index = Array.FindIndex(item.GetNames(), (string name) => 0 == string.Compare(name, attributeName, StringComparison.OrdinalIgnoreCase));
            item.SetValue(index, value);
        }

        return item;
    }

    private static bool IsNameKey<T>(string key) where T : PropertyBag
    {
        return 0 == string.Compare(key, ResourceStrings.DecodeString(233567550), StringComparison.OrdinalIgnoreCase);
    }
}
