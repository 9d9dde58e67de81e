/*
 * Reads a compiled schema from a binary stream whose primitive reads (counts, strings, flags,
 * bytes) come from a subclass. After the header, strings may come from a shared pool by index
 * instead of inline, so every name read goes through ReadPooledString. Each section creates
 * PropertyBag-based objects and fills them by position through ReadPropertyValues. Any by-name
 * reference is filed as a PendingBinding, which SchemaReaderBase resolves once every section is
 * read. The read order in each method must match the stream layout exactly, because nothing in the
 * stream marks field boundaries.
 */
using System;
using System.Collections.Generic;

internal abstract class BinarySchemaReader : SchemaReaderBase
{
    /// <summary>
    /// Stays null until ReadHeader finds the pool flag set; whether it exists changes how every
    /// later string is read.
    /// </summary>
    private StringTable2 _stringPool;

    protected abstract int ReadCount();
    protected abstract string ReadString2();
    protected abstract bool ReadFlag();
    protected abstract byte ReadByte2();

    protected BinarySchemaReader(string fileName)
        : base(fileName)
    {
    }

    protected StringTable2 GetStringPool()
    {
        return this._stringPool;
    }

    protected void SetStringPool(StringTable2 stringPool)
    {
        this._stringPool = stringPool;
    }

    protected override void ReadHeader()
    {
        // The leading string is read only to move past it; its value is not kept.
        this.ReadString2();

        bool hasStringPool = this.ReadFlag();
        if (hasStringPool)
        {
            this.SetStringPool(new StringTable2());
            // The pool is decoded from the same stream through these two delegates, so it must be
            // read before any pooled string.
            this.GetStringPool().Decode(new Func<string>(this.ReadString2), new Func<int>(this.ReadCount));
        }

        this.ReadPropertyValues(this.GetSchema());
    }

    private string ReadPooledString()
    {
        // With a pool, a count-sized index is read and looked up; for example, index 3 returns
        // pool entry 3. Without a pool, the string sits inline.
        string value;
        if (this.GetStringPool() != null)
        {
            int index = this.ReadCount();
            value = this.GetStringPool().GetString(index);
        }
        else
        {
            value = this.ReadString2();
        }
        return value;
    }

    protected override void ReadIncludes()
    {
        int count = this.ReadCount();
        for (int i = 0; i < count; i++)
        {
            string include = this.ReadPooledString();
            this.LoadInclude(include);
        }
    }

    protected override void ReadAttributeGroups()
    {
        int count = this.ReadCount();
        for (int i = 0; i < count; i++)
        {
            AttributeGroup group = new AttributeGroup(this.GetSchema());
            this.ReadPropertyValues(group);
            // Property slot 0 is the group's key. Add throws if a group of that name is already
            // present, including one merged from an include.
            string key = group.GetValue2(0);
            IList<string> references = this.ReadStringList();
            foreach (string reference in references)
            {
                this.GetPendingReferences().Add(new PendingBinding(group, reference, ReferenceKind.AttributeGroup));
            }
            this.ReadAttributes(group.GetAttributes());
            this.GetSchema().GetAttributeGroups().Add(key, group);
        }
    }

    protected override void ReadDataTypes()
    {
        int count = this.ReadCount();
        for (int i = 0; i < count; i++)
        {
            AttributeSet dataType = this.ReadDataType();
            // Data types are keyed by slot 2 and stored through the indexer, so a repeated name
            // silently replaces the earlier type.
            string key = dataType.GetValue2(2);
            this.GetSchema().GetDataTypes()[key] = dataType;
        }
    }

    private AttributeSet ReadDataType()
    {
        AttributeSet dataType = new AttributeSet(this.GetSchema());
        this.ReadPropertyValues(dataType);
        // The exclusivity flag and the value list follow the property block in this fixed order.
        dataType.SetIsExclusive(this.ReadFlag());
        this.ReadAttributeValues(dataType.GetAttributes());
        return dataType;
    }

    private void ReadAttributeValues(IDictionary<string, SchemaAttributeValue> values)
    {
        int count = this.ReadCount();
        for (int i = 0; i < count; i++)
        {
            SchemaAttributeValue value = new SchemaAttributeValue(this.GetSchema());
            this.ReadPropertyValues(value);
            values.Add(value.GetValue2(0), value);
        }
    }

    protected override void ReadElementDefinitions()
    {
        int count = this.ReadCount();
        for (int i = 0; i < count; i++)
        {
            ElementGroup group = new ElementGroup(this.GetSchema());
            this.ReadPropertyValues(group);
            string key = group.GetValue2(0);
            IList<string> references = this.ReadStringList();
            foreach (string reference in references)
            {
                this.GetPendingReferences().Add(new PendingBinding(group, reference, ReferenceKind.ElementGroup));
            }
            this.ReadElements(group.GetElements(), group);
            this.GetSchema().GetElementDefinitions().Add(key, group);
        }
    }

    protected override void ReadElements(IDictionary<string, SchemaElement> elements)
    {
        this.ReadElements(elements, this.GetSchema());
    }

    private void ReadElements(IDictionary<string, SchemaElement> elements, PropertyBag owner)
    {
        int count = this.ReadCount();
        for (int i = 0; i < count; i++)
        {
            // Each entry starts with a flag. True means only a name follows, and the element is
            // linked to the owner later. False means a full inline element follows.
            bool isReference = this.ReadFlag();
            if (isReference)
            {
                string name = this.ReadPooledString();
                this.GetPendingReferences().Add(new PendingBinding(owner, name, ReferenceKind.Element));
            }
            else
            {
                SchemaElement element = new SchemaElement(this.GetSchema());
                this.ReadPropertyValues(element);
                // Slot 5 holds the name of a scope to resolve later. When it is null, the scope is
                // stored inline right after the properties.
                string scopeReference = element.GetValues2()[5];
                if (scopeReference != null)
                {
                    this.GetPendingReferences().Add(new PendingBinding(element, scopeReference, ReferenceKind.Scope));
                }
                else
                {
                    element.SetScope(this.ReadScope());
                }
                // Slot 4 is the element name. Add throws on a duplicate, so a top-level name
                // already merged from an include cannot be defined again here.
                string elementName = element.GetValues2()[4];
                elements.Add(elementName, element);
            }
        }
    }

    protected ElementScope ReadScope()
    {
        // The scope layout is: properties, element-group names, attribute-group names, inline
        // elements, then attributes. The group names become pending bindings on this scope.
        ElementScope scope = new ElementScope(this.GetSchema());
        this.ReadPropertyValues(scope);

        IList<string> groupReferences = this.ReadStringList();
        foreach (string reference in groupReferences)
        {
            this.GetPendingReferences().Add(new PendingBinding(scope, reference, ReferenceKind.ElementGroup));
        }

        IList<string> attributeGroupReferences = this.ReadStringList();
        foreach (string reference in attributeGroupReferences)
        {
            this.GetPendingReferences().Add(new PendingBinding(scope, reference, ReferenceKind.AttributeGroup));
        }

        this.ReadElements(scope.GetElements(), scope);
        this.ReadAttributes(scope.GetAttributes());
        return scope;
    }

    protected override void ReadScopes()
    {
        int count = this.ReadCount();
        for (int i = 0; i < count; i++)
        {
            ElementScope scope = this.ReadScope();
            // Scopes are keyed by slot 4 and overwrite any earlier scope of the same name.
            string key = scope.GetValue2(4);
            this.GetSchema().GetScopes()[key] = scope;
        }
    }

    private void ReadAttributes(IDictionary<string, SchemaAttribute> attributes)
    {
        int count = this.ReadCount();
        for (int i = 0; i < count; i++)
        {
            SchemaAttribute attribute = new SchemaAttribute(this.GetSchema());
            this.ReadPropertyValues(attribute);
            // Slot 3 names a shared data type to bind later. Without it, a flag says whether an
            // anonymous data type is stored inline.
            string typeReference = attribute.GetValue2(3);
            if (typeReference != null)
            {
                this.GetPendingReferences().Add(new PendingBinding(attribute, typeReference, ReferenceKind.DataType));
            }
            else
            {
                bool hasDataType = this.ReadFlag();
                if (hasDataType)
                {
                    attribute.SetAttributeSet(this.ReadDataType());
                }
            }
            string name = attribute.GetValue2(2);
            attributes.Add(name, attribute);
        }
    }

    private IList<string> ReadStringList()
    {
        int count = this.ReadCount();
        IList<string> values = new List<string>(count);
        for (int i = 0; i < count; i++)
        {
            string value = this.ReadPooledString();
            values.Add(value);
        }
        return values;
    }

    protected void ReadPropertyValues(PropertyBag bag)
    {
        // Each pair is a byte slot index followed by a pooled string. For example, count 2 with
        // pairs (0,"a") and (4,"b") fills slots 0 and 4 and leaves the rest null. An index at or
        // beyond the bag's name count throws IndexOutOfRangeException.
        byte count = this.ReadByte2();
        for (byte i = 0; i < count; i++)
        {
            int index = this.ReadByte2();
            string value = this.ReadPooledString();
            bag.SetValue(index, value);
        }
    }
}
