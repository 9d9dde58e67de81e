using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;using System.Linq;using System.Text;
using System.Text.Json.Serialization;

namespace System.Text.Json.Serialization
{
	/// <summary>
	/// Respects json 'ignore' and 'name' attributes.
	/// </summary>
	internal class MyContractResolver : DefaultContractResolver
	{
		/// <summary>
		/// Creates a new instance of the JsonObjectContract
		/// </summary>
		protected override JsonObjectContract CreateObjectContract(Type objectType)
		{
			var contract = base.CreateObjectContract(objectType);
			foreach (var jsonProperty in contract.Properties)
			{
				//Check if this property's attributes contains the ignore attribute
				var shouldSkip = jsonProperty
						.AttributeProvider?
						.GetAttributes(typeof(JsonIgnoreAttribute), false);
				// A null result means the property has no attribute provider, so it stays
				// serialized.
				if (shouldSkip?.Count > 0)
				{
					//Mark this property as ignored
					jsonProperty.Ignored = true;
				}
				var customName = jsonProperty
						.AttributeProvider?
						.GetAttributes(typeof(JsonPropertyNameAttribute), false);
				// Only the first attribute is read; with none, the name chosen by the base
				// resolver is kept.
				if (customName?.Count > 0)
				{
					jsonProperty.PropertyName = ((JsonPropertyNameAttribute)customName[0]).Name;
				}
			}
			// Newtonsoft.Json caches contracts per type, so this runs once per type.
			return contract;
		}
	}
}
