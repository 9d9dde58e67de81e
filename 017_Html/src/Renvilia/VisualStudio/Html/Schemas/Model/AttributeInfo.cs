/*
 * Represents one attribute definition and answers IHtmlAttribute queries. It reads each property
 * from its own slots and falls back to its AttributeType for unset ones, and it takes its allowed
 * values and exclusivity from that type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal class AttributeInfo : BaseInfo, IHtmlAttribute
	{
		public AttributeType AttributeType { get; set; }

		/// <summary>
		/// The attribute's own slot wins. A null slot is read from the type at the same index, and
		/// the two line up because both classes are built on AttributePropertyNames.
		/// </summary>
		public override string this[int index]
		{
			get
			{
				string text = base[index];
				if (text == null && AttributeType != null)
				{
					text = AttributeType[index];
				}
				return text;
			}
		}

		public string Name
		{
			get
			{
				return GetPropertyValue(AttributeProperty.Name);
			}
		}

		/// <summary>
		/// The Description property holds a numeric id. Missing or non-numeric text yields
		/// EmptyDescription instead of a lookup.
		/// </summary>
		public IHtmlItemDescription Description
		{
			get
			{
				int result;
				if (int.TryParse(GetPropertyValue(AttributeProperty.Description), out result))
				{
					return base.SchemaItem.GetDescriptionById(result);
				}
				return ItemDescription.EmptyDescription;
			}
		}

		public AttributeInfo(SchemaItem schemaItem)
			: base(AttributePropertyNames.PropertyNames, schemaItem)
		{
		}

		/// <summary>
		/// Without a type the result is an empty list. Otherwise it is a new list made from the
		/// type's values.
		/// </summary>
		public ICollection<IHtmlAttributeValue> GetValues()
		{
			IDictionary<string, AttributeValueInfo> dictionary = (AttributeType == null) ? new Dictionary<string, AttributeValueInfo>() : AttributeType.Values;
			return dictionary.Values.ToList<IHtmlAttributeValue>();
		}

		/// <summary>
		/// Lookup ignores case because AttributeType.Values uses OrdinalIgnoreCase. It returns null
		/// when there is no type or no matching value.
		/// </summary>
		public IHtmlAttributeValue GetValue(string value)
		{
			AttributeValueInfo valueInfo = null;
			IDictionary<string, AttributeValueInfo> dictionary = (AttributeType == null) ? new Dictionary<string, AttributeValueInfo>() : AttributeType.Values;
			dictionary.TryGetValue(value, out valueInfo);
			return valueInfo;
		}

		/// <summary>
		/// An attribute with no type is never exclusive.
		/// </summary>
		bool IHtmlAttribute.IsExclusive()
		{
			if (AttributeType != null)
			{
				return AttributeType.Exclusive;
			}
			return false;
		}

		public string GetPropertyValue(AttributeProperty prop)
		{
			return this[(int)prop];
		}

		/// <summary>
		/// Comparison is case-insensitive by default, and two null values count as equal.
		/// </summary>
		public bool PropertyValueEquals(AttributeProperty prop, string value, bool ignoreCase = true)
		{
			StringComparison comparisonType = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			return string.Equals(value, GetPropertyValue(prop), comparisonType);
		}
	}
}
