/*
 * Drives the loading of one schema: a fixed sequence of abstract section reads supplied by a
 * subclass, merging of included schemas, and a final pass that turns recorded name references into
 * object links. References are collected as PendingBinding entries during reading, so a section
 * may name items defined later in the stream or in an include. ResolveReferences runs last for
 * that reason.
 */
using System.Collections.Generic;
using System.IO;

internal abstract class SchemaReaderBase
{
    private HtmlSchema _schema;
    private IList<PendingBinding> _pendingReferences;

    protected abstract void ReadHeader();
    protected abstract void ReadIncludes();
    protected abstract void ReadElements(IDictionary<string, SchemaElement> elements);
    protected abstract void ReadScopes();
    protected abstract void ReadElementDefinitions();
    protected abstract void ReadDataTypes();
    protected abstract void ReadAttributeGroups();

    protected SchemaReaderBase(string fileName)
    {
        this.SetSchema(new HtmlSchema(fileName));
        // Slot 0 of the schema keeps the file path; LoadInclude reads it back to resolve include
        // paths relative to this file.
        this.GetSchema().GetValues2()[0] = fileName;
        this.SetPendingReferences(new List<PendingBinding>());
    }

    protected HtmlSchema GetSchema()
    {
        return this._schema;
    }

    private void SetSchema(HtmlSchema schema)
    {
        this._schema = schema;
    }

    protected IList<PendingBinding> GetPendingReferences()
    {
        return this._pendingReferences;
    }

    private void SetPendingReferences(IList<PendingBinding> references)
    {
        this._pendingReferences = references;
    }

    protected virtual HtmlSchema ReadSchema()
    {
        // The header comes first because it may set up the string pool that every later read
        // depends on. Includes come before the local sections, so their entries are already in the
        // maps when local names are added.
        this.ReadHeader();
        this.ReadIncludes();
        this.ReadElements(this.GetSchema().GetElements());
        this.ReadScopes();
        this.ReadElementDefinitions();
        this.ReadAttributeGroups();
        this.ReadDataTypes();
        this.ResolveReferences();
        return this.GetSchema();
    }

    internal static HtmlSchema LoadSchema(string fileName)
    {
        // Swaps the file extension for a fixed one and loads that file through XmlCacheLoader, not
        // through this reader.
        string cacheFile = Path.ChangeExtension(fileName, ResourceStrings.DecodeString(233566980));
        return XmlCacheLoader.LoadXml(cacheFile);
    }

    protected void LoadInclude(string fileName)
    {
        string schemaFile = this.GetSchema().GetValues2()[0];
        // Relative include names are combined with the directory of the current schema;
        // Path.Combine keeps a rooted name as it is.
        fileName = Path.Combine(Path.GetDirectoryName(schemaFile), fileName);
        HtmlSchema included = LoadSchema(fileName);
        this.GetSchema().GetIncludes().Add(included);
        this.Merge<SchemaElement>(included.GetElements(), this.GetSchema().GetElements());
        this.Merge<ElementScope>(included.GetScopes(), this.GetSchema().GetScopes());
        this.Merge<ElementGroup>(included.GetElementDefinitions(), this.GetSchema().GetElementDefinitions());
        this.Merge<AttributeSet>(included.GetDataTypes(), this.GetSchema().GetDataTypes());
        this.Merge<AttributeGroup>(included.GetAttributeGroups(), this.GetSchema().GetAttributeGroups());
    }

    private void Merge<T>(IDictionary<string, T> source, IDictionary<string, T> target)
    {
        foreach (KeyValuePair<string, T> pair in source)
        {
            // The indexer overwrites, so for a shared key the later include wins and the earlier
            // value is replaced without error.
            target[pair.Key] = pair.Value;
        }
    }

    private void ResolveReferences()
    {
        foreach (PendingBinding binding in this.GetPendingReferences())
        {
            PropertyBag target = binding.target;
            string name = binding.memberName;

            // Dispatch is on the target's type. A binding on the schema itself, as made for
            // top-level element references, matches no branch and is skipped.
            if (target is SchemaElement)
            {
                SchemaElement element = (SchemaElement)target;
                ElementScope scope;
                // An unknown scope name leaves the element without a scope instead of failing.
                if (this.GetSchema().GetScopes().TryGetValue(name, out scope))
                {
                    element.SetScope(scope);
                }
            }
            else if (target is SchemaAttribute)
            {
                SchemaAttribute attribute = (SchemaAttribute)target;
                AttributeSet dataType;
                if (name != null && this.GetSchema().GetDataTypes().TryGetValue(name, out dataType))
                {
                    attribute.SetAttributeSet(dataType);
                }
            }
            else if (target is ElementGroup)
            {
                ElementGroup group = (ElementGroup)target;
                switch (binding.kind)
                {
                    case ReferenceKind.Element:
                        // These lookups use the indexer, so a name missing from the schema throws
                        // KeyNotFoundException.
                        group.GetElements()[name] = this.GetSchema().GetElements()[name];
                        break;
                    case ReferenceKind.ElementGroup:
                        group.GetChildGroups()[name] = this.GetSchema().GetElementDefinitions()[name];
                        break;
                }
            }
            else if (target is AttributeGroup)
            {
                AttributeGroup group = (AttributeGroup)target;
                // Add throws ArgumentException if the same subgroup name was already linked to
                // this group.
                group.GetSubGroups().Add(name, this.GetSchema().GetAttributeGroups()[name]);
            }
            else if (target is ElementScope)
            {
                ElementScope scope = (ElementScope)target;
                switch (binding.kind)
                {
                    case ReferenceKind.AttributeGroup:
                        // Add throws on a name already present in the scope, such as an inline
                        // element that is also listed by reference.
                        scope.GetAttributeGroups().Add(name, this.GetSchema().GetAttributeGroups()[name]);
                        break;
                    case ReferenceKind.Element:
                        scope.GetElements().Add(name, this.GetSchema().GetElements()[name]);
                        break;
                    case ReferenceKind.ElementGroup:
                        scope.GetElementDefinitions().Add(name, this.GetSchema().GetElementDefinitions()[name]);
                        break;
                }
            }
        }
    }
}
