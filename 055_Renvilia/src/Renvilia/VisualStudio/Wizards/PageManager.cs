using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using EnvDTE;
using Microsoft.VsWizards.ImportProjectFolderWizard;
using Microsoft.VSWizards;
using PHP.Publish;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Wizards.ImportProjectWizard;

namespace Renvilia.VisualStudio.Wizards
{
	/// <summary>
	/// Manages the "pages" (really just controls on the main dialog) for 
	/// the wizard.
	/// </summary>
	public class PageManager : IPageManager
	{
		#region IPageManager Members

		/// <summary>
		/// Returns an array of the pages displayed by the wizard.
		/// </summary>
		/// <returns>The array of pages in the wizard.</returns>
		[System.CLSCompliant(false)]
		public WizardPage[] GetPageList()
		{
			return (WizardPage[])pageList.ToArray(typeof(WizardPage));
		}

		#endregion // IPageManager Members

		#region Constructors

		[System.CLSCompliant(false)]
		public PageManager(
			ImportFolderDialog parent,
			bool closeSolution,
			bool isSubproject,
			bool silent,
			ProjectItems parentProjectItems)
		{
			this.parent = parent;
			this.pageList = new ArrayList();
			// The dialog has only this one page, and GetPageList returns just it.
			this.firstPage = new PhpWizardPage(parent);

			pageList.Add(this.firstPage);
			this.creationStart = DateTime.Now;
			this.closeSolution = closeSolution;
			this.isSubproject = isSubproject;
			this.silent = silent;
			this.parentProjectItems = parentProjectItems;
		}

		[System.CLSCompliant(false)]
		public PageManager(ImportFolderDialog parent) : this(parent, true, false, false, null) { }

		#endregion // Constructors

		#region Private Properties
		private string ExcludedExtensions
		{
			get
			{
                return parent.ProjectTypes.ExcludedExtensions;
            }
		}

		/// <summary>
		/// The directory where project templates live on disk.
		/// </summary>
		private string ImportProjectsDir
		{
			get {
                return parent.CurrentProjectType.ImportProjectsDir;
            }
		}

		/// <summary>
		/// The file name of the project template to use.
		/// </summary>
		private string WebProjectFile
		{
			get
			{
                return parent.CurrentProjectType.ClassLibProjectFile;

            }
		}

		/// <summary>
		/// The pull path to the project template file.
		/// </summary>
		private string TemplatePath
		{
			get
			{
				return Path.Combine(ImportProjectsDir, WebProjectFile);
			}
		}

		#endregion // Private Properties

		#region Public Properties

		/// <summary>
		/// The page choosing the source folder, local or remote; created on first use.
		/// </summary>
		public SourcePage SourcePage => sourcePage ?? (sourcePage = new SourcePage(this, parent));

		/// <summary>
		/// The page downloading a remote source; created on first use.
		/// </summary>
		public DownloadRemotePage DownloadRemotePage => downloadRemotePage ?? (downloadRemotePage = new DownloadRemotePage(this, parent));

		/// <summary>
		/// The publish service reading remote folders; null where publishing is not installed.
		/// </summary>
		public IPublishService PublishService => GetService<IPublishService>();

		public T GetService<T>() where T : class => Services.GetService<T>();

		public void TrackEvent(string eventName) => Services.Telemetry?.TrackEvent(eventName);

		public void TrackException(Exception exception) => TrackHelpers.TrackException(exception);

		#endregion // Public Properties

		#region Private Methods

		private bool AcceptedExtension(string extension)
		{
			// The leading dot is dropped so that "php" and ".php" match alike.
			if (extension.StartsWith(".", StringComparison.OrdinalIgnoreCase))
			{
				extension = extension.Remove(0,1);
			}

			// ".php" becomes ";PHP;" and is matched ignoring case. The excluded list therefore
			// needs a ';' on both sides of every entry, including the first and last.
			extension = ";" + extension.ToUpper(CultureInfo.InvariantCulture) + ";";
			return (this.ExcludedExtensions.IndexOf(extension, StringComparison.OrdinalIgnoreCase) < 0);
		}

		private static bool ExcludedDir(string directoryName) {
			// Only the last path segment is compared, ignoring case. A path ending in a separator
			// yields an empty name and is not excluded.
			switch (Path.GetFileName(directoryName).ToUpper(CultureInfo.InvariantCulture)) {
				case "BIN":
                case "OBJ":
				case "MY APPLICATION":
					return true;
				default:
					return false;
			}
		}

		private string[] GetIgnoredFilesWildcard() {
			// "a.log; tmp ;" gives ["a.log", "tmp"]. Trimming comes after empty entries are
			// removed, so a whitespace-only entry stays as "".
			return firstPage.IgnoredFiles.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries).Select<string, string>(x => x.Trim()).ToArray();
		}


		/// <summary>
		/// Pops the save dialog, then closes the
		/// solution if the user doesn't cancel.
		/// </summary>
		/// <returns>The result of the prompt to save.</returns>
		[System.CLSCompliant (false)]
		public vsPromptResult SaveCloseSolution()
		{
			// On Yes the solution is saved and closed, and on No it is closed unsaved. On Cancel
			// it stays open.
			vsPromptResult result = parent.DTE.ItemOperations.PromptToSave;
			
			if (result == vsPromptResult.vsPromptResultYes)
				parent.DTE.Solution.Close(true);
			if (result == vsPromptResult.vsPromptResultNo)
				parent.DTE.Solution.Close(false);

			return result;
		}

		/// <summary>
		/// Creates a project based on the info on the first page.
		/// </summary>
		/// <returns>The next page to show, or null if we're done.</returns>
		[System.CLSCompliant(false)]
		public WizardPage CreateProject()
		{
			WizardPage nextPage = null;

			if (closeSolution)
			{
				// Cancelling the save prompt returns before anything is created.
				if (SaveCloseSolution() == vsPromptResult.vsPromptResultCancelled)
					return nextPage;
			}

            string sln = Path.Combine(firstPage.ProjectDir, firstPage.ProjName + ".sln");
            string prj = Path.Combine(firstPage.ProjectDir, firstPage.ProjName + "." + parent.CurrentProjectType.DefaultProjectExtension.ToLowerInvariant());

            // The solution file is checked first. If it exists, no second prompt is shown for the
            // project file. Cancel keeps the user on the first page.
            if (File.Exists(sln))
            {
                DialogResult result = ImportFolderDialog.ShowMessage(parent, "Rewrite existing solution file?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (DialogResult.Cancel == result) return firstPage;
            }
            else if (File.Exists(prj))
            {
                DialogResult result = ImportFolderDialog.ShowMessage(parent, "Rewrite existing project file?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (DialogResult.Cancel == result) return firstPage;
            }

			// The solution is created only for a non-empty name, but the project is still built
			// below.
			if (firstPage.ProjName.Length > 0)
			{
				parent.DTE.Solution.Create(firstPage.ProjectDir, firstPage.ProjName);
			}

			DoCreateProject(prj);

			return nextPage;

		}

		private void DoCreateProject(string targetProjectFileName)
		{
			string templatePath = TemplatePath;

			if (!File.Exists(templatePath))
			{
				throw new ApplicationException("Template file could not be found!");
			}

			creationStart = DateTime.Now;

			try
			{

                    // PHP.VS.dll is loaded from this assembly's folder and its static
                    // CreateProjectFromFolder is called by reflection. Exceptions it throws arrive
                    // wrapped in TargetInvocationException.
                    XmlDocument doc = (XmlDocument)System.Reflection.Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(typeof(PageManager).Assembly.Location), @"PHP.VS.dll"))
                        .GetType(@"PHP.Project.PHPProjectFactory")
                        .GetMethod("CreateProjectFromFolder")
                        .Invoke(null, new object[] { templatePath, firstPage.ProjectDir, firstPage.ProjName, GetIgnoredFilesWildcard() });

				// This exception is not one of the types caught below, so it reaches the caller.
				if (doc == null)
					throw new Exception("Project could not be created!");

				doc.Save(targetProjectFileName);

				// Passing false adds the project to the open solution instead of replacing it.
				Project p = parent.DTE.Solution.AddFromFile(targetProjectFileName, false);

                ProjectFinishedGenerating(p);
                
			}
			catch (System.Reflection.TargetInvocationException ex)
			{
				// The message shown comes from the wrapped exception, not the reflection wrapper.
				ImportFolderDialog.ShowError(parent, "Project could not be created!\n" + ex.InnerException.Message, "Failure");
			}
            catch (COMException ex)
            {
                ImportFolderDialog.ShowError(parent, "Project could not be created!\n" + ex.Message, "Failure");
            }
		}

        public void ProjectFinishedGenerating(Project project)
        {
        }

		#endregion // Private Methods

		#region Fields
        private ArrayList pageList;
		private PhpWizardPage firstPage;
		private SourcePage sourcePage;
		private DownloadRemotePage downloadRemotePage;
		
		/// <summary>
		/// Used to store a reference to the parent form so we don't have
		/// to pass it around everyplace.
		/// </summary>
		private ImportFolderDialog parent;

		// cmd line-ish fields
		private bool closeSolution;
		private bool isSubproject;
		private bool silent;
		private ProjectItems parentProjectItems;

		/// <summary>
		/// Tick count for tracking status.
		/// </summary>
		private DateTime creationStart;

		#endregion
	}
}
