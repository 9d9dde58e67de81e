/*
 * Fills a text box with a path picked in a dialog. The routed command chooses a folder browser, a
 * save-file dialog or an open-file dialog, and each dialog starts from the box's current text.
 * Cancelling leaves the text as it was.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace PHP.Project.GUI
{
    /// <summary>
    /// Handlers of the browse commands of <see cref="WizardDialog"/>: the command parameter is the text box
    /// whose path is browsed for and replaced.
    /// </summary>
    internal static class Commands
    {
        public static void CanExecute(Window window, object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is enabled only when its parameter is a text box, because Executed
            // writes the chosen path there.
            e.CanExecute = e.Parameter is TextBox;
            e.Handled = true;
        }

        public static void Executed(Window window, object sender, ExecutedRoutedEventArgs e)
        {
            if (!(e.Parameter is TextBox target)) return;

            string path = null;
            if (e.Command == WizardDialog.BrowseFolderCommand)
            {
                using (var dialog = new Forms.FolderBrowserDialog { SelectedPath = target.Text })
                {
                    if (dialog.ShowDialog() == Forms.DialogResult.OK) path = dialog.SelectedPath;
                }
            }
            else
            {
                // Any command other than the folder browse or the save-file browse gets an
                // open-file dialog.
                var dialog = e.Command == WizardDialog.BrowseSaveFileCommand
                    ? (Microsoft.Win32.FileDialog)new Microsoft.Win32.SaveFileDialog()
                    : new Microsoft.Win32.OpenFileDialog();
                dialog.FileName = target.Text;
                // ShowDialog returns bool?, so only true (OK) takes the file name; false or null
                // leaves path null.
                if (dialog.ShowDialog(window) == true) path = dialog.FileName;
            }

            if (path != null)
            {
                target.Text = path;
            }

            e.Handled = true;
        }
    }
}
