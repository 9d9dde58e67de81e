/*
 * Context-menu command that makes the selected phpunit config file the package's active config.
 * QueryStatus shows, enables and checks the item for the selected node, and DoCommand stores that
 * node's path on the package.
 */
using Microsoft.VisualStudio.Shell;
using System;

namespace PHP.VisualStudio.TestAdapter.Commands
{
	/// <summary>
	/// Selects the phpunit.xml file as active config to be used for testing
	/// </summary>
	class SetActiveConfigCommand : Command
	{
		readonly PhpTestPackage _package;

		public SetActiveConfigCommand(PhpTestPackage package)
		{
			_package = package;
		}

		bool IsActiveConfigFile(string fname)
		{
			// The comparison ignores case, so the check mark still shows when the stored path and
			// the selected node's path differ only in casing.
			return string.Equals(_package.PHPUnitConfigFile, fname, StringComparison.CurrentCultureIgnoreCase);
		}

		public override int CommandID => Constants.cmdSetActiveConfigId;

		protected override void QueryStatus(OleMenuCommand olemenu)
		{
			string filename = PHPUnitHelper.SelectedFileHierarchyNode();
			// The item is hidden and disabled when the package has no solution directory. It can
			// only be checked while it is visible.
			olemenu.Visible = olemenu.Enabled = _package.SolutionDir != null && PHPUnitHelper.IsConfigFile(filename);
			olemenu.Checked = olemenu.Visible && IsActiveConfigFile(filename);
		}

		protected override void DoCommand(OleMenuCommand olemenu)
		{
			_package.PHPUnitConfigFile = PHPUnitHelper.SelectedFileHierarchyNode();
		}
	}
}
