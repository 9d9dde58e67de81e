namespace Renvilia.VisualStudio.Html.Schemas.Persistence
{
	/// <summary>
	/// What an unsatisfied link names: an element, an element group, an attribute group, or the
	/// type of an element or attribute.
	/// </summary>
	internal enum LinkType
	{
		ELEMENT_REF,
		ELEMENT_GROUP_REF,
		ATTRIBUTE_GROUP_REF,
		ELEMENT_TYPE,
		ATTRIBUTE_TYPE,
	}
}
