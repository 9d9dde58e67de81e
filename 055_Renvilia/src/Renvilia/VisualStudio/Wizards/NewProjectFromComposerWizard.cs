/*
 * Has the project creator service run its Composer wizard in the destination folder itself, then
 * raises a Visual Studio standard command with the returned file, adding it to the open solution
 * when addingNewProject is true and opening it otherwise.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio;
using PHP.Project;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Wizards
{
    /// <summary>
    /// Project wizard creating a new project from a Composer package and opening it.
    /// </summary>
    public sealed class NewProjectFromComposerWizard : BaseWizard
    {
        /// <summary>
        /// Shows the Composer project wizard and opens the resulting project.
        /// </summary>
        protected override async Task ShowDialogAsync(bool addingNewProject)
        {
            string projectName = this.ProjectName;
            string rootFolder = this.DestinationDir;
            string solutionName = this.SolutionName;

            var solutionDir = SolutionDir;

            if (string.IsNullOrEmpty(solutionName))
            {
                solutionName = projectName;
            }

            int commandId = addingNewProject ? (int)VSConstants.VSStd97CmdID.AddExistingProject : (int)VSConstants.VSStd97CmdID.OpenProject;
            var creator = (IProjectCreatorService)ServiceProvider.GetService(typeof(IProjectCreatorService))
                ?? throw new InvalidOperationException("Service 'IProjectCreatorService' cannot be resolved.");
            // Unlike the existing-code and remote wizards, the destination directory goes to the
            // service as is, with no parent folder worked out.
            var openFile = await creator.OpenNewProjectFromComposerWizard(rootFolder, projectName);

            object o = null;
            // Quoted so a path with spaces stays one command argument.
            object ptr = "\"" + openFile + "\"";

            DTE.Commands.Raise(VSConstants.GUID_VSStandardCommandSet97.ToString("B"), commandId, ref ptr, ref o);
        }
    }
}
