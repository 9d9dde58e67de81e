/*
 * Context-menu command that opens a modal editor dialog for the selected phpunit config file. It
 * is visible and enabled only when a solution directory is set and the selected node is a config
 * file.
 */
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.TestAdapter.Commands
{
	/// <summary>
	/// Opens configuration editor for phpunit.xml file
	/// </summary>
	class ViewConfigEditorCommand : Command
	{
		public override int CommandID => Constants.cmdidViewConfigEditor;

		private readonly PhpTestPackage _package;

		public ViewConfigEditorCommand(PhpTestPackage package)
		{
			_package = package;
		}

		protected override void QueryStatus(OleMenuCommand olemenu)
		{
			string filename = PHPUnitHelper.SelectedFileHierarchyNode();
			olemenu.Visible = olemenu.Enabled = _package.SolutionDir != null && PHPUnitHelper.IsConfigFile(filename);
		}
		
		protected override void DoCommand(OleMenuCommand olemenu)
		{
			using (var dlg = new PHP.VisualStudio.TestAdapter.Dialogs.PHPUnitConfigDialog(PHPUnitHelper.SelectedFileHierarchyNode()))
			{
				// The main window wrapper is passed as the owner, so the dialog blocks until it is
				// closed. The using block then disposes it.
				dlg.ShowDialog(Renvilia.VisualStudio.Shell.MainWinWrapper.DTEWindow);
			}
		}
	}
}
