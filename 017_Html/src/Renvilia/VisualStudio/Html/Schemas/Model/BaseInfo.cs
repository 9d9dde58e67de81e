/*
 * Stores a schema node's properties as strings in an array parallel to a property-name array, so
 * index i holds the value for name i. Slots that are never set stay null.
 */
namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal class BaseInfo
	{
		public SchemaItem SchemaItem { get; private set; }

		public string[] AttributeNames { get; private set; }

		public string[] Attributes { get; set; }

		public virtual string this[int index]
		{
			get
			{
				return Attributes[index];
			}
			set
			{
				Attributes[index] = value;
			}
		}

		public BaseInfo(string[] propertyNames, SchemaItem schemaItem)
		{
			AttributeNames = propertyNames;
			Attributes = new string[propertyNames.Length];
			SchemaItem = schemaItem;
		}
	}
}
