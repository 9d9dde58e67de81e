/*
 * Models a named group of element definitions that can include other groups, and flattens or
 * searches that tree by name. Both maps ignore case, so lookups match whatever the letter case.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal class ElementGroup : BaseInfo
	{
		internal IDictionary<string, ElementGroup> ElementGroups { get; private set; }

		internal IDictionary<string, ElementInfo> ElementInfos { get; private set; }

		internal ElementGroup(SchemaItem schemaItem)
			: base(ElementGroupPropertyNames.PropertyNames, schemaItem)
		{
			ElementGroups = new Dictionary<string, ElementGroup>(StringComparer.OrdinalIgnoreCase);
			ElementInfos = new Dictionary<string, ElementInfo>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns own elements first, then each nested group's elements recursively, in dictionary
		/// order. Repeats are kept, so a name found on two paths is listed twice.
		/// </summary>
		internal IList<ElementInfo> GetElements()
		{
			List<ElementInfo> list = new List<ElementInfo>();
			foreach (ElementInfo value in ElementInfos.Values)
			{
				list.Add(value);
			}
			foreach (ElementGroup elementGroup in ElementGroups.Values)
			{
				IList<ElementInfo> elements = elementGroup.GetElements();
				list.AddRange(elements);
			}
			return list;
		}

		/// <summary>
		/// The group's own map wins. Otherwise the first nested group that finds the name, searched
		/// depth-first, ends the loop. Null means no group in the tree has it.
		/// </summary>
		internal ElementInfo GetElement(string elemName)
		{
			ElementInfo value = null;
			if (!ElementInfos.TryGetValue(elemName, out value))
			{
				foreach (ElementGroup elementGroup in ElementGroups.Values)
				{
					value = elementGroup.GetElement(elemName);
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
