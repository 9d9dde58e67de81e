using System;
using Microsoft.VsWizards.ImportProjectFolderWizard;
using Microsoft.VSWizards;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading.Tasks;
using PHP.Project;

namespace Renvilia.VisualStudio.Wizards
{
	/// <summary>
	/// Summary description for PhpWizardPage.
	/// </summary>
	public class PhpWizardPage  : WizardPage
	{
        private string defaultPath = "";

		#region Properties
		/// <summary>
		/// The Project's directory.
		/// </summary>
		public string ProjectDir {get; set;}

		/// <summary>
		/// The name of the project.
		/// </summary>
		public string ProjName { get; set; }

		/// <summary>
		/// Ignored files &amp; folders.
		/// </summary>
		public string IgnoredFiles { get; set; }

		/// <summary>
		/// The source folder for automatic upgrading.
		/// </summary>
        public string SourceDir { get; set; }

		/// <summary>
		/// The default path to use on the file dialog.
		/// </summary>
		public string DefaultPath
		{
			get
			{
				// The value is cached on first read. The setter writes to ProjectTypes, not this
				// field, so once cached the getter keeps returning the cached path.
				if (string.IsNullOrEmpty(defaultPath))
				{
					defaultPath = (parentForm.ProjectTypes.DefaultSourceDirectory.Length > 0) ? parentForm.ProjectTypes.DefaultSourceDirectory : SourceDir;
				}
				return defaultPath;
			}
			set { parentForm.ProjectTypes.DefaultSourceDirectory = value; }
		}

		/// <summary>
		/// Property corresponds to the checkbox of the same name.
		/// </summary>
		public bool Subfolders
		{
            // This is always true. There is no way to switch subfolders off.
            get { return true; }
        }
        
        #endregion Properties
     
		#region Constructors
        public PhpWizardPage(ImportFolderDialog parentForm)
        : base(parentForm)
		{
			InitializeComponent();
			this.parentForm = parentForm;

			// This fills the cache before DefaultPath is first read, so SourceDir starts as the
			// projects location unless that setting is empty.
			defaultPath = parentForm.DTE.get_Properties("Environment", "ProjectsAndSolution").Item("ProjectsLocation").Value.ToString();

			// Finish stays disabled because entering the page hands the import to the package and
			// cancels the dialog.
			parentForm.FinishEnabled = false;

			SourceDir = DefaultPath;
		}
        #endregion

		private static void DoNotWait(Task task) => Utils.DoNotWait(task);

		#region OnEnterPage
		protected override void OnEnterPage(EventArgs e)
		{
            Utils.EnsurePHPProjectPackageLoaded();

			// The values are copied into locals so the background task does not read the page's
			// properties later.
			var projectName = this.ProjName;
			var sourceDir = this.SourceDir;

			DoNotWait(Task.Run(() =>
			{
				// This payload has only two fields, name and source folder, unlike the three sent
				// by ImportWizard.
				object inOut = projectName + "|" + sourceDir;
				object dummy = null;
				parentForm.DTE.Commands.Raise(BaseWizard.GuidPhpProjectCmdSetString, (int)PkgCmdID.cmdidImportWizard, ref inOut, ref dummy);
			}));

			// The dialog is cancelled straight away, without waiting for the raised command.
			parentForm.Cancel();
		}
		#endregion
		
		#region OnLeavePage
		protected override void OnLeavePage(Microsoft.VSWizards.LeavePageEventArgs leavePageEventArgs)
		{
			base.OnLeavePage(leavePageEventArgs);
		}
		#endregion

		#region Dispose
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

        #region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// PhpWizardPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Name = "PhpWizardPage";
			this.Padding = new System.Windows.Forms.Padding(8);
			this.ResumeLayout(false);
		}
        #endregion
           
		#region fields

		private ImportFolderDialog parentForm;

		private System.ComponentModel.IContainer components = null;
		#endregion
	}
}
