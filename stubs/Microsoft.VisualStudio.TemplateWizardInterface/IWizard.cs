// Stand-in: only the members that the project calls.
using System;
using System.Collections.Generic;
using EnvDTE;

namespace Microsoft.VisualStudio.TemplateWizard
{
    /// <summary>
    /// How the template that runs the wizard was started.
    /// </summary>
    public enum WizardRunKind
    {
        AsNewItem = 1,
        AsNewProject = 2,
        AsMultiProject = 3,
    }

    /// <summary>
    /// Custom wizard run by a project or item template.
    /// </summary>
    public interface IWizard
    {
        void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary, WizardRunKind runKind, object[] customParams);

        void ProjectFinishedGenerating(Project project);

        void ProjectItemFinishedGenerating(ProjectItem projectItem);

        bool ShouldAddProjectItem(string filePath);

        void BeforeOpeningFile(ProjectItem projectItem);

        void RunFinished();
    }

    /// <summary>
    /// Thrown from a wizard to stop the template run and go back to the new project dialog.
    /// </summary>
    public class WizardBackoutException : Exception
    {
        public WizardBackoutException()
        {
        }
    }

    /// <summary>
    /// Thrown from a wizard to stop the template run and close the new project dialog.
    /// </summary>
    public class WizardCancelledException : Exception
    {
        public WizardCancelledException()
        {
        }
    }
}
