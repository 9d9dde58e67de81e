/*
 * Models a named group of attributes that can nest other groups, and flattens or searches that
 * tree by attribute name. Both maps ignore case, so a name matches whatever its letter case, and
 * nesting is followed by recursion on each child group.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal class AttributeGroup : BaseInfo
	{
		internal IDictionary<string, AttributeInfo> AttributeInfos { get; private set; }

		internal IDictionary<string, AttributeGroup> AttributeGroups { get; private set; }

		internal AttributeGroup(SchemaItem schemaItem)
			: base(AttributeGroupPropertyNames.PropertyNames, schemaItem)
		{
			AttributeInfos = new Dictionary<string, AttributeInfo>(StringComparer.OrdinalIgnoreCase);
			AttributeGroups = new Dictionary<string, AttributeGroup>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns this group's own attributes first, then each nested group's result in dictionary
		/// order, recursing depth-first. Repeats are kept, so a name defined both here and in a
		/// nested group appears twice.
		/// </summary>
		internal IList<AttributeInfo> GetAttributes()
		{
			List<AttributeInfo> list = new List<AttributeInfo>();
			foreach (AttributeInfo value in AttributeInfos.Values)
			{
				list.Add(value);
			}
			foreach (AttributeGroup attributeGroup in AttributeGroups.Values)
			{
				IList<AttributeInfo> attributes = attributeGroup.GetAttributes();
				list.AddRange(attributes);
			}
			return list;
		}

		/// <summary>
		/// The group's own map wins. Otherwise nested groups are searched in turn, and the first
		/// non-null match stops the loop. The result is null when no group in the tree holds the
		/// name.
		/// </summary>
		internal AttributeInfo GetAttribute(string attrName)
		{
			AttributeInfo value = null;
			if (!AttributeInfos.TryGetValue(attrName, out value))
			{
				foreach (AttributeGroup attributeGroup in AttributeGroups.Values)
				{
					value = attributeGroup.GetAttribute(attrName);
					if (value != null)
					{
						break;
					}
				}
			}
			return value;
		}
	}
}
