/*
 * Binds a text box to the project's startup file setting. The constructor loads the stored value
 * into the box, and each later edit writes the trimmed text back to the settings storage.
 */
using System;
using System.Windows.Forms;

using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments
{
    public partial class PhpConsoleStartupControl : UserControl
    {
        #region Private members

        IProjectSettingsStorage Settings { get; }

        #endregion

        #region public

        public PhpConsoleStartupControl(IProjectSettingsStorage settings)
        {
            InitializeComponent();

            this.Disposed += PhpConsoleStartupControl_Disposed;

            // File to execute:
            this.textMainFile.Text = settings.GetProperty<string>(ProjectProperties.StartupFile);

            // Settings is assigned only after the text box is filled, so the TextChanged raised by
            // that first assignment sees Settings as null and does not write the value back.
            this.Settings = settings;
        }        

        #endregion

        private void PhpConsoleStartupControl_Disposed(object sender, EventArgs e)
        {
        }

        private void textMainFile_TextChanged(object sender, EventArgs e)
        {
            if (this.Settings != null)
            {
                var file = textMainFile.Text.Trim();

                Settings.SetProperty(ProjectProperties.StartupFile, file);
            }
        }

    }
}
