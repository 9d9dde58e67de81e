// Stand-in: only the members that the project calls.
using System.Windows.Forms;
using EnvDTE;

namespace Microsoft.VsWizards.ImportProjectFolderWizard
{
    /// <summary>
    /// Settings shared by the project types the import dialog offers.
    /// </summary>
    public class ProjectTypes
    {
        public string DefaultSourceDirectory { get; set; } = string.Empty;

        /// <summary>
        /// Extensions not imported, each between ';' characters, e.g. ";EXE;DLL;".
        /// </summary>
        public string ExcludedExtensions { get; set; } = string.Empty;
    }

    /// <summary>
    /// The project type chosen in the import dialog.
    /// </summary>
    public class ProjectType
    {
        public string ImportProjectsDir { get; set; }

        public string ClassLibProjectFile { get; set; }

        public string DefaultProjectExtension { get; set; }
    }

    /// <summary>
    /// The wizard dialog importing a folder as a project.
    /// </summary>
    public class ImportFolderDialog : Form
    {
        public ImportFolderDialog(DTE dte)
        {
            DTE = dte;
            NextButton = new Button { Text = "&Next >" };
            FinishButton = new Button { Text = "&Finish" };
            Controls.Add(NextButton);
            Controls.Add(FinishButton);
        }

        public DTE DTE { get; }

        public ProjectTypes ProjectTypes { get; } = new ProjectTypes();

        public ProjectType CurrentProjectType { get; set; } = new ProjectType();

        public Button NextButton { get; }

        public Button FinishButton { get; }

        public bool NextEnabled
        {
            get => NextButton.Enabled;
            set => NextButton.Enabled = value;
        }

        public bool FinishEnabled
        {
            get => FinishButton.Enabled;
            set => FinishButton.Enabled = value;
        }

        /// <summary>
        /// Closes the dialog as cancelled.
        /// </summary>
        public void Cancel()
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        public static DialogResult ShowMessage(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }

        public static void ShowError(IWin32Window owner, string text, string caption)
        {
            MessageBox.Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
