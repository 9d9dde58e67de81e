/*
 * Slot names for AttributeGroup, in slot order; both spellings get their own slot.
 */
namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal static class AttributeGroupPropertyNames
	{
		internal static string[] PropertyNames = new string[3]
		{
			"name",
			"vs:nonbrowsable",
			"vs:nonbrowseable"
		};
	}
}
