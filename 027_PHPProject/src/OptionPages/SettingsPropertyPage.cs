/*
 * Registers the "Settings" project property page under a fixed GUID; the base class creates its
 * SettingsPropertyControl through the lambda, passing the page itself.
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
    [Guid("E1EA136E-4B43-43CE-BA2B-6EFAF397B1F6")]
	internal class SettingsPropertyPage : BasePropertyPage<SettingsPropertyControl>
	{
		public SettingsPropertyPage()
			: base("Settings", self => new SettingsPropertyControl(self))
		{
		}
	}
}
