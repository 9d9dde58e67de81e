using System.Collections.Generic;
using EnvDTE;
using PHP.Project;

namespace Renvilia.VisualStudio.Wizards
{
    /// <summary>
    /// Implementation of IWizard for import project wizard.
    /// Must not be a COM-visible type. Fails otherwise.
    /// </summary>
    public sealed class ComposerWizard : BaseWizard
    {
        protected override void RaiseCommand(
            DTE dte,
            Dictionary<string, string> replacementsDictionary,
            bool addingNewProject)
        {
            var projName = replacementsDictionary["$projectname$"];
            var destinationDirectory = replacementsDictionary["$destinationdirectory$"];

            // This is the default option. When a project is being added, cmdidUpdateModule (0x305)
            // is sent instead.
            uint nCmdExecOpt = 217;

            if (addingNewProject)
                nCmdExecOpt = PkgCmdID.cmdidUpdateModule;

            // The payload has three '|'-separated fields, for example "Site|C:\Src\Site|217".
            object add = projName + "|" + destinationDirectory + "|" + nCmdExecOpt;

            object dummy = null;
            dte.Commands.Raise(GuidPhpProjectCmdSetString, (int)PkgCmdID.cmdidComposerWizard, ref add, ref dummy);
        }
    }
}
