using System.Collections.Generic;
using EnvDTE;
using PHP.Project;
using System.IO;

namespace Renvilia.VisualStudio.Wizards
{
    /// <summary>
    /// Implementation of IWizard for import project wizard.
    /// Must not be a COM-visible type. Fails otherwise.
    /// </summary>
    public sealed class ImportWizard : BaseWizard
    {
        protected override void RaiseCommand(
            DTE dte,
            Dictionary<string, string> replacementsDictionary,
            bool addingNewProject)
        {
            var projName = replacementsDictionary["$projectname$"];

            string specifiedSolutionName;
            replacementsDictionary.TryGetValue("$specifiedsolutionname$", out specifiedSolutionName);

            // With a named solution the folder is two levels up, otherwise one. For
            // "C:\Src\Sln\Site" this gives "C:\Src" or "C:\Src\Sln".
            var destinationDirectory = string.IsNullOrWhiteSpace(specifiedSolutionName)
                ? Path.GetDirectoryName(replacementsDictionary["$destinationdirectory$"])
                : Path.GetDirectoryName(Path.GetDirectoryName(replacementsDictionary["$destinationdirectory$"]));

            uint nCmdExecOpt = 217;

            if (addingNewProject)
                nCmdExecOpt = PkgCmdID.cmdidUpdateModule;

            // The payload has three fields: name, folder and option.
            object add = projName + "|" + destinationDirectory + "|" + nCmdExecOpt;

            object dummy = null;
            dte.Commands.Raise(GuidPhpProjectCmdSetString, (int)PkgCmdID.cmdidImportWizard, ref add, ref dummy);
        }
    }
}
