/*
 * Registers the "Events" project property page under a fixed GUID; the base class builds its
 * ProjectEventsPropertyControl through the lambda, which receives the page itself.
 */
#region Imports

using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudioTools.Project;
using PHP.Project.OptionPages;

#endregion

namespace PHP.Project.OptionPages
{
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
	[Guid("E1EA136E-5A43-43CE-BA2B-5AFAF397B1B2")]
	internal class ProjectEventsPropertyPage : BasePropertyPage<ProjectEventsPropertyControl>
	{
		public ProjectEventsPropertyPage()
			: base("Events", self => new ProjectEventsPropertyControl(self))
		{
		}
	}
}
