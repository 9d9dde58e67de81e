/*
 * Picks the folder that will contain the project, lets the project creator service run its
 * remote-download wizard there, and hands the folder it returns to a Visual Studio standard
 * command that adds the project to the solution or opens it, depending on addingNewProject.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using PHP.Project;
using System;
using System.Threading.Tasks;

namespace Renvilia.VisualStudio.Wizards
{
    /// <summary>
    /// Project wizard downloading a remote web application and opening it as a project.
    /// </summary>
    public sealed class FromRemoteWizard : BaseWizard
    {
        /// <summary>
        /// Shows the remote project wizard and opens the resulting project.
        /// </summary>
        protected override async Task ShowDialogAsync(bool addingNewProject)
        {
            string projectName = this.ProjectName;
            string solutionName = this.SolutionName;
            string rootFolder = this.DestinationDir;
            string parentFolder;

            // Without a solution name the parent of the destination is used, otherwise its
            // grandparent: C:\web\Site gives C:\web, and C:\web\Sol\Site also gives C:\web.
            if (string.IsNullOrWhiteSpace(solutionName))
            {
                parentFolder = System.IO.Path.GetDirectoryName(rootFolder);
            }
            else
            {
                parentFolder = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(rootFolder));
            }

            int commandId = addingNewProject ? (int)VSConstants.VSStd97CmdID.AddExistingProject : (int)VSConstants.VSStd97CmdID.OpenProject;
            var creator = (IProjectCreatorService)ServiceProvider.GetService(typeof(IProjectCreatorService))
                ?? throw new InvalidOperationException("Service 'IProjectCreatorService' cannot be resolved.");
            string remoteFolder = await creator.OpenFromRemoteWizard(parentFolder, projectName);


            object o = null;
            // Quoted so a folder path with spaces stays one command argument.
            object ptr = "\"" + remoteFolder + "\"";

            // The braced "B" GUID string names the standard command set, and the quoted folder is
            // passed as the command's input argument.
            DTE.Commands.Raise(VSConstants.GUID_VSStandardCommandSet97.ToString("B"), commandId, ref ptr, ref o);
        }
    }
}
