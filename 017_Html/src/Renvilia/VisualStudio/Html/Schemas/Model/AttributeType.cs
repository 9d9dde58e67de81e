/*
 * Holds a set of allowed attribute values keyed without regard to case, plus whether only those
 * values are allowed. It uses the same slot layout as AttributeInfo.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal class AttributeType : BaseInfo
	{
		internal IDictionary<string, AttributeValueInfo> Values { get; private set; }

		internal bool Exclusive { get; set; }

		internal AttributeType(SchemaItem schemaItem)
			: base(AttributePropertyNames.PropertyNames, schemaItem)
		{
			Values = new Dictionary<string, AttributeValueInfo>(StringComparer.OrdinalIgnoreCase);
		}
	}
}
