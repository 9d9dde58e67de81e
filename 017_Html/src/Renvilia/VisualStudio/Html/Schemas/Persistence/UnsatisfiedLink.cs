/*
 * Records a name that a schema node refers to, the node holding the reference (null for top-level
 * element refs), and the kind of target the name should resolve to.
 */
using Renvilia.VisualStudio.Html.Schemas.Model;

namespace Renvilia.VisualStudio.Html.Schemas.Persistence
{
	internal class UnsatisfiedLink
	{
		internal BaseInfo Container;

		internal string Name;

		internal LinkType LinkType;

		internal UnsatisfiedLink(BaseInfo container, string referenceName, LinkType referencedType)
		{
			Container = container;
			Name = referenceName;
			LinkType = referencedType;
		}
	}
}
