/*
 * Implements a Visual Studio project-template wizard. The template engine calls RunStarted first.
 * It wraps the automation object in a service provider and checks that the package with the given
 * GUID is installed. It then runs the wizard from WizardFactory to fill a model. If the check or
 * that wizard fails, it removes the target directories and backs the run out.
 * ProjectFinishedGenerating keeps the created project so that RunFinished can hand its hierarchy
 * to the model and start creating Azure resources. Dispose releases the service provider built in
 * RunStarted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TemplateWizard;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Constants = EnvDTE.Constants;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using ServiceProvider = Microsoft.VisualStudio.Shell.ServiceProvider;
using MessageBox = System.Windows.Forms.MessageBox;
using Process = System.Diagnostics.Process;
using Task = System.Threading.Tasks.Task;
using Renvilia.VisualStudio.Azure;

namespace Renvilia.VisualStudio.MsWebWizard
{
    /// <summary>
    /// Wizard to the Microsoft specific web wizard. Creates the VS project, solution and does other model configuration or template related things.
    /// </summary>
    public class MsWebWizard : IWizard, IDisposable
    {
        /// <summary>
        /// Set from the automation object in RunStarted and cleared once RunFinished ends.
        /// </summary>
        private IServiceProvider _oleServiceProvider;
        private ServiceProvider _serviceProvider;
        private Dictionary<string, string> _replacementsDictionary;
        private IPHPModel _wizardModel;
        private Project _project;
        private const string MsPublishPackageGuid = "1ad387fc-b1e8-4023-91fe-f22260b661db";

        /// <summary>
        /// Resolved through _serviceProvider on every access, so it works only after RunStarted has
        /// created that provider.
        /// </summary>
        public DTE DTE => Services.GetService<DTE>(_serviceProvider);

        public Solution Solution => DTE.Solution;

        #region IWizard Members

        public void BeforeOpeningFile(ProjectItem projectItem)
        {
        }

        public void ProjectFinishedGenerating(Project project)
        {
            // Kept for RunFinished, which needs the project to look up its hierarchy.
            _project = project;
        }

        public void ProjectItemFinishedGenerating(ProjectItem projectItem)
        {
        }

        bool IWizard.ShouldAddProjectItem(string filePath)
        {
            // Every item in the template is added.
            return true;
        }

        public void RunFinished()
        {
            var original = Cursor.Current;
            // The finally block restores the original cursor even if hierarchy lookup or resource
            // creation throws.
            Cursor.Current = Cursors.WaitCursor;

            try
            {
                // The model stays null when WizardFactory.Create returned no wizard, and then
                // nothing is created.
                if (_wizardModel != null)
                {
                    _wizardModel.CreatedProjectHierarchy = ShellUtils.GetProjectHierarchy(_serviceProvider, _project);
                    _wizardModel.CreateAzureResourcesAsync();
                }
            }
            finally
            {
                Cursor.Current = original;

                _oleServiceProvider = null;
            }
        }

        public void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary, WizardRunKind runKind, object[] customParams)
        {
            _oleServiceProvider = automationObject as IServiceProvider;
            _serviceProvider = new ServiceProvider(_oleServiceProvider);
            _replacementsDictionary = replacementsDictionary;
            
            DTE.StatusBar.Clear();

            var shouldTerminate = false;

            // When the package with this GUID is missing, the user sees an error and the run is
            // backed out.
            if (!ShellUtils.IsPackageInstalled(MsPublishPackageGuid))
            {
                ShellUtils.ShowMessageBox(
                    _serviceProvider,
                    "This type of project is not supported in this Visual Studio version. Please use regular PHP Web Project",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    "Unsupported Project Type",
                    MessageBoxDefaultButton.Button1);

                shouldTerminate = true;
            }
            else
            {
                var wizard = WizardFactory.Create();
                if (wizard != null)
                {
                    // A false result backs the run out. A null wizard lets it go on with no model.
                    shouldTerminate = !wizard.TryInvokeWizard(_serviceProvider, replacementsDictionary, out _wizardModel);
                }
            }

            if (shouldTerminate)
            {
                // A missing token gives null here, and Directory.Exists(null) returns false, so
                // that directory is skipped.
                var destDir = GetString("$destinationdirectory$");
                var solutionDir = GetString("$solutiondirectory$");

                try
                {
                    if (System.IO.Directory.Exists(destDir))
                    {
                        // Directory.Delete without recursion removes only empty directories. The
                        // IOException it throws otherwise is swallowed so the backout still
                        // happens.
                        System.IO.Directory.Delete(destDir);
                    }

                    if (System.IO.Directory.Exists(solutionDir))
                    {
                        System.IO.Directory.Delete(solutionDir);
                    }
                }
                catch (System.IO.IOException)
                {
                }

                DTE.StatusBar.Clear();
                // WizardBackoutException tells the template engine to cancel creating the project.
                throw new WizardBackoutException();
            }
        }

        string GetString(string key)
        {
            string val;
            // TryGetValue leaves val null when the key is absent, so callers get null rather than
            // an exception.
            _replacementsDictionary.TryGetValue(key, out val);
            return val;
        }

        bool IsInvokedByDTE()
        {
            // True only when the $basetemplateid$ token has a non-blank value.
            return !string.IsNullOrWhiteSpace(GetString("$basetemplateid$"));
        }

        #endregion IWizard Members

        void IDisposable.Dispose()
        {
            // The null check and reset let Dispose run more than once without disposing the
            // provider twice.
            if (_serviceProvider != null)
            {
                _serviceProvider.Dispose();
                _serviceProvider = null;
            }
        }
    }
}
