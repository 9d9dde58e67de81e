/*
 * Models a named attribute group as a property bag that holds its own attributes and nested
 * subgroups, both keyed case-insensitively. GetAllAttributes and FindAttribute walk the subgroup
 * tree depth-first, so a group's own entries always come before those reached through its
 * subgroups.
 */
using System;
using System.Collections.Generic;
using Renvilia.VisualStudio.Html.Schemas;

internal sealed class AttributeGroup : PropertyBag
{
    IDictionary<string, SchemaAttribute> _attributes;
    IDictionary<string, AttributeGroup> _subGroups;

    internal AttributeGroup(HtmlSchema schema)
        : base(DefaultNameTable.TagNames, schema)
    {
        this.SetAttributes(new Dictionary<string, SchemaAttribute>(StringComparer.OrdinalIgnoreCase));
        this.SetSubGroups(new Dictionary<string, AttributeGroup>(StringComparer.OrdinalIgnoreCase));
    }

    internal IDictionary<string, SchemaAttribute> GetAttributes()
    {
        return this._attributes;
    }

    private void SetAttributes(IDictionary<string, SchemaAttribute> value)
    {
        this._attributes = value;
    }

    internal IDictionary<string, AttributeGroup> GetSubGroups()
    {
        return this._subGroups;
    }

    private void SetSubGroups(IDictionary<string, AttributeGroup> value)
    {
        this._subGroups = value;
    }

    internal IList<SchemaAttribute> GetAllAttributes()
    {
        List<SchemaAttribute> attributes = new List<SchemaAttribute>();
        // The group's own attributes come first, then each subgroup's full flattened list in
        // dictionary order. An attribute reachable through two subgroups appears twice. The
        // subgroup graph must not loop back to this group, or the recursion never ends.
        foreach (var attribute in this.GetAttributes().Values)
        {
            attributes.Add(attribute);
        }

        foreach (var group in this.GetSubGroups().Values)
        {
            var items = group.GetAllAttributes();
            attributes.AddRange(items);
        }

        return attributes;
    }

    internal SchemaAttribute FindAttribute(string name)
    {
        SchemaAttribute attribute = null;

        // A direct hit wins. Otherwise the first subgroup whose subtree has the name is used, and
        // null comes back when none has it.
        if (!this.GetAttributes().TryGetValue(name, out attribute))
        {
            foreach (var group in this.GetSubGroups().Values)
            {
                attribute = group.FindAttribute(name);

                if (attribute != null)
                    break;
            }
        }

        return attribute;
    }
}
