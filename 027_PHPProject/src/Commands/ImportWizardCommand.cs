/*
 * Handles a menu command that runs the import wizard, creates a project file from the settings the
 * user chose, and asks the shell to open it. DoCommand reads optional arguments packed into the
 * command's input string, shows the wizard modally, and calls CreateProjectAndHandleErrors only
 * when the user confirms. That helper builds the project while a wait dialog is shown, then raises
 * a shell command with the quoted project path. The status bar shows a starting message first; it
 * is cleared on success or cancel, and set to an error message otherwise.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using PHP.Project.ImportWizard;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Infrastructure;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project.Commands
{
    internal class ImportWizardCommand : Command
    {
        private readonly PHPToolsPackage _package;

        public ImportWizardCommand(PHPToolsPackage package)
        {
            _package = package;
        }

        /// <summary>
        /// Creates the new PHP project file from the given directory and opens it.
        /// </summary>
        private void CreateProjectAndHandleErrors(IVsStatusbar statusBar, Project.ImportWizard.ImportWizard dlg, int commandIdToRaise)
        {
            try
            {
                string projFilename;
                using (new WaitDialog(Resources.StatusImportWizardStarting, Resources.ImportWizardStartingWait, _package))
                {
                    // The wait dialog is disposed as soon as CreateProject returns or throws,
                    // before the file check and the command raise.
                    projFilename = dlg.ImportSettings.CreateProject();
                }

                // A path that does not exist skips the raise and shows no message box; control
                // falls through to the error status text below.
                if (File.Exists(projFilename))
                {
                    object keepAlive = null;
                    // Quoting keeps a path containing spaces as a single argument for the raised
                    // command.
                    object projectFileName = ProcessOutput.QuoteSingleArgument(projFilename);
                    var commands = _package.DTE.Commands;
                    // The standard command set GUID is formatted with braces ("B"); the quoted
                    // path is the command's input and keepAlive receives any output.
                    commands.Raise(VSConstants.GUID_VSStandardCommandSet97.ToString("B"), commandIdToRaise, ref projectFileName, ref keepAlive);

                    statusBar.SetText("");

                    return;
                }
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show(Resources.ErrorImportWizardUnauthorizedAccess, PHPSR.ProductName);
            }
            catch (Exception ex)
            {
                ActivityLog.LogError(PHPSR.ProductName, ex.ToString());
                MessageBox.Show(string.Format(Resources.ErrorImportWizardException, ex.GetType().Name), PHPSR.ProductName);
            }

            // Reached after either catch block and when the created file is missing.
            statusBar.SetText(Resources.StatusImportWizardError);
        }

        public override void DoCommand(object sender, EventArgs args)
        {
            IVsStatusbar statusBar = (IVsStatusbar)Package.GetGlobalService(typeof(SVsStatusbar));
            statusBar.SetText(Resources.StatusImportWizardStarting);

            string projectName = null;
            string inputPath = null;
            // Default used when the command arrives without a three-part input string.
            int commandIdToRaise = (int)VSConstants.VSStd97CmdID.OpenProject;

            if (args is OleMenuCmdEventArgs oleActionEventArgs)
            {
                var inString = oleActionEventArgs.InValue as string;
                if (inString != null)
                {
                    // Expected shape is "projectName|inputPath|commandId" (as the import template
                    // wizard sends it); other shapes leave both null. A non-numeric command id throws.
                    String[] data = inString.Split('|');
                    if (data.Length == 3)
                    {
                        projectName = data[0];
                        inputPath = data[1];
                        commandIdToRaise = int.Parse(data[2]);
                    }
                }
            }

            var dlg = new Project.ImportWizard.ImportWizard(_package, inputPath, projectName);

            // ShowModal returns a nullable bool, so a closed or cancelled dialog (false or null)
            // only clears the status bar.
            var dlgResult = dlg.ShowModal();

            if (dlgResult == true)
            {
                CreateProjectAndHandleErrors(statusBar, dlg, commandIdToRaise);
            }
            else
            {
                statusBar.SetText("");
            }
        }


        public override int CommandId => 269;
    }
}
