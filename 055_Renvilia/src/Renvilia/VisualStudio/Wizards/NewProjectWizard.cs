using System.Collections.Generic;
using EnvDTE;
using PHP.Project;

namespace Renvilia.VisualStudio.Wizards
{
    /// <summary>
    /// Implementation of IWizard for import project wizard.
    /// Must not be a COM-visible type. Fails otherwise.
    /// </summary>
    public sealed class NewProjectWizard : BaseWizard
    {
        protected override void RaiseCommand(
            DTE dte,
            Dictionary<string, string> replacementsDictionary,
            bool addingNewProject)
        {
            var projName = replacementsDictionary["$projectname$"];
            var destinationDirectory = replacementsDictionary["$destinationdirectory$"];

            string specifiedSolutionName;
            // TryGetValue leaves null when the key is absent, so both values may be null.
            replacementsDictionary.TryGetValue("$specifiedsolutionname$", out specifiedSolutionName);
            string solutionDirectory;
            replacementsDictionary.TryGetValue("$solutiondirectory$", out solutionDirectory);

            // An empty or missing solution name falls back to the project name.
            if (string.IsNullOrEmpty(specifiedSolutionName))
            {
                specifiedSolutionName = projName;
            }

            uint nCmdExecOpt = 217;

            if (addingNewProject)
                nCmdExecOpt = PkgCmdID.cmdidUpdateModule;

            // The payload has five fields. A null solution directory formats as an empty last
            // field, for example "Site|C:\Src\Site|217|Site|".
            object add = string.Format("{0}|{1}|{2}|{3}|{4}", projName, destinationDirectory, nCmdExecOpt, specifiedSolutionName, solutionDirectory);
            
            object dummy = null;
            dte.Commands.Raise(GuidPhpProjectCmdSetString, (int)PkgCmdID.cmdidNewProjectWizard, ref add, ref dummy);
        }
    }
}
