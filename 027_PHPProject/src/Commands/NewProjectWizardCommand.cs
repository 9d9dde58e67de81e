/*
 * Handles the new-project wizard command by parsing the packed input string, showing a dialog that
 * offers project templates and PHP platforms, and creating the project from the user's choices.
 * ExtractArgs accepts either three fields (project name, source path, command id) or five (adding
 * solution name and directory); any other count keeps the defaults. The same name and path go to
 * both the NewProjectModel and the PlatformsProvider. A project is created only when the dialog
 * returns true and a template is selected.
 */
using System;
using System.Windows;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Project;
using MSBuild = Microsoft.Build.Evaluation;
using Command = Microsoft.VisualStudioTools.Command;

namespace PHP.Project.Commands
{
    internal class NewProjectWizardCommand : Command
    {
        private readonly PHPToolsPackage _package;

        public NewProjectWizardCommand(PHPToolsPackage package)
        {
            _package = package;
        }

        /// <summary>
        /// Example: input "App|dir|5" sets projectName "App", sourcePath "dir" and commandIdToRaise
        /// 5, leaving both solution fields null. A non-numeric third field makes int.Parse throw,
        /// which DoCommand does not catch.
        /// </summary>
        private void ExtractArgs(OleMenuCmdEventArgs oleArgs, out string projectName, out string sourcePath, out int commandIdToRaise, out string solutionName, out string solutionDirectory)
        {
            solutionName = null;
            solutionDirectory = null;
            projectName = null;
            sourcePath = null;
            commandIdToRaise = (int)VSConstants.VSStd97CmdID.OpenProject;
            if (oleArgs != null)
            {
                var inString = oleArgs.InValue as string;
                if (inString != null)
                {
                    string[] data = inString.Split('|');
                    if (data.Length == 3)
                    {
                        projectName = data[0];
                        sourcePath = data[1];
                        commandIdToRaise = int.Parse(data[2]);
                    }
                    if (data.Length == 5)
                    {
                        projectName = data[0];
                        sourcePath = data[1];
                        commandIdToRaise = int.Parse(data[2]);
                        solutionName = data[3];
                        solutionDirectory = data[4];
                    }
                }
            }
        }

        public override void DoCommand(object sender, EventArgs args)
        {
            // clear the status bar of any messages related to opening the project
            this.CleanStatusBar();

            // When args is not OleMenuCmdEventArgs the cast yields null and every output keeps its
            // default.
            ExtractArgs(args as OleMenuCmdEventArgs, out var projName, out var srcPath, out var commandIdToRaise, out var solutionName, out var solutionDirectory);

            var model = new NewProjectModel(_package, projName, srcPath, commandIdToRaise, solutionName, solutionDirectory);

            
            var uiProvider = new DefaultProjectTemplatesUIProvider();
            var platformProvider = new PlatformsProvider(projName, srcPath);
            var vm = new NewProjectDialogViewModel(uiProvider, platformProvider);


            // The window title appends the model's project name to the wizard title.
            var dlg = new NewProjectDialogWindow(vm, NewProjectDialogWindowResources.NewProjectWizardTitle + " - " + model.ProjectName);
            
            var dlgResult = dlg.ShowModal();
            if (dlgResult == true)
            {
                // The cast is direct, so the selection must be a FrameworkProjectTemplate or null;
                // any other type throws here.
                var template = (FrameworkProjectTemplate)vm.SelectedProjectTemplate;
                if (template != null)
                {
                    // With no platform selected, or a selection that is not a PlatformInfo, a null
                    // environment is passed to CreateProject.
                    PlatformInfo platform = vm.SelectedPlatform as PlatformInfo;
                    model.CreateProject(template.Framework, vm.AddMicrosoftProject, vm.CreateCPSProject, platform?.Environment);
                }
            }
        }

        private void CleanStatusBar()
        {
            var statusBar = (IVsStatusbar)Package.GetGlobalService(typeof(SVsStatusbar));
            statusBar.SetText(string.Empty);
        }


        public override int CommandId => 271;
    }
}
