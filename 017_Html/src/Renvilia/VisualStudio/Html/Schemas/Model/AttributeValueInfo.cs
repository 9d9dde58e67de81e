/*
 * Represents one allowed attribute value. It exposes the value's text and a description looked up
 * by numeric id through the owning SchemaItem.
 */
using System;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal class AttributeValueInfo : BaseInfo, IHtmlAttributeValue
	{
		public string Value
		{
			get
			{
				return GetPropertyValue(AttributeValueProperty.Value);
			}
		}

		public IHtmlItemDescription Description
		{
			get
			{
				int result;
				// A missing or non-numeric id falls back to EmptyDescription.
				if (int.TryParse(GetPropertyValue(AttributeValueProperty.Description), out result))
				{
					return base.SchemaItem.GetDescriptionById(result);
				}
				return ItemDescription.EmptyDescription;
			}
		}

		public AttributeValueInfo(SchemaItem schemaItem)
			: base(AttributeValuePropertyNames.PropertyNames, schemaItem)
		{
		}

		public string GetPropertyValue(AttributeValueProperty avipv)
		{
			return this[(int)avipv];
		}

		/// <summary>
		/// string.Compare orders null before any string. So the result is 0 only for equal text
		/// under the chosen comparison, or for null against null.
		/// </summary>
		public bool IsPropertyValueEqual(AttributeValueProperty avipv, string value, bool ignoreCase)
		{
			string text = this[(int)avipv];
			StringComparison comparisonType = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			return string.Compare(value, text, comparisonType) == 0;
		}
	}
}
