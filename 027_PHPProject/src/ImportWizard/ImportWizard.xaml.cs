/*
 * Collects a project name and a source folder in a dialog bound to an ImportSettings object. Both
 * the constructor and the browse button write into that object. The constructor seeds only
 * non-empty initial values, and sets the data context before InitializeComponent so the XAML's
 * bindings resolve against the settings from the start. OK closes the dialog with a true result
 * only when the folder exists; otherwise a message is shown and the dialog stays open.
 */
using System.IO;
using System.Windows;
using Microsoft.VisualStudioTools;

namespace PHP.Project.ImportWizard
{
    /// <summary>
    /// Asks for the name of a project made from an existing folder, and for that folder.
    /// </summary>
    internal partial class ImportWizard : DialogWindowVersioningWorkaround
    {
        public ImportSettings ImportSettings { get; }

        public ImportWizard(PHPToolsPackage package, string sourcePath, string projectName)
        {
            ImportSettings = new ImportSettings(package);
            if (!string.IsNullOrEmpty(projectName))
            {
                ImportSettings.SetInitialProjectName(projectName);
            }
            if (!string.IsNullOrEmpty(sourcePath))
            {
                ImportSettings.SetInitialSourcePath(sourcePath);
            }

            DataContext = ImportSettings;
            InitializeComponent();
        }

        void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The browser opens at the current source path, and a cancelled pick leaves that path
            // unchanged.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = ImportSettings.SourcePath })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ImportSettings.SourcePath = dialog.SelectedPath;
                }
            }
        }

        void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The files come from the folder, so it has to be there.
            if (Directory.Exists(ImportSettings.SourcePath))
            {
                DialogResult = true;
            }
            else
            {
                MessageBox.Show(this, "The folder '" + ImportSettings.SourcePath + "' does not exist.", Title);
            }
        }
    }
}
