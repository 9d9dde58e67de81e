/*
 * Slot names for ElementGroup, listed in slot order.
 */
namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal static class ElementGroupPropertyNames
	{
		internal static string[] PropertyNames = new string[2]
		{
			"name",
			"vs:nonbrowseable"
		};
	}
}
