/*
 * Settings panel for a CLI environment that edits the project's command-line arguments,
 * interpreter arguments and working directory. The constructor fills the three text boxes from
 * project settings. After that, every TextChanged event writes all three values back through
 * Apply, so edits are stored at once with no separate save step.
 */
using System;
using System.Windows.Forms;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments.CLI
{
    partial class CliEnvironmentControl : UserControl
    {
        CliEnvironment _env;
        Project.IProjectSettingsStorage ProjectSettings; // can be null

        public CliEnvironmentControl(CliEnvironment env, Project.IProjectSettingsStorage settings)
        {
            this._env = env;

            this.InitializeComponent();

            this.textCmdArgs.Text = settings.GetProperty<string>(ProjectProperties.CommandLineArguments);
            this.textPhpOptions.Text = settings.GetProperty<string>(ProjectProperties.InterpreterArguments);
            this.textWorkingDir.Text = settings.GetProperty<string>(ProjectProperties.WorkingDirectory);

            // Assigned only after the boxes are filled: setting Text raises TextChanged, and Apply
            // returns early while this is still null, so loading doesn't write the values straight
            // back.
            this.ProjectSettings = settings;
        }

        void Apply()
        {
            var settings = this.ProjectSettings;
            if (settings == null)
                return;

            // host
            settings.SetProperty<string>(ProjectProperties.WorkingDirectory, textWorkingDir.Text, true);
            settings.SetProperty<string>(ProjectProperties.CommandLineArguments, textCmdArgs.Text, true);
            settings.SetProperty<string>(ProjectProperties.InterpreterArguments, textPhpOptions.Text, true);
        }

        private void btnBrowseWorkingDir_Click(object sender, EventArgs e)
        {
            var path = this.textWorkingDir.Text.Trim();
            // An empty or whitespace-only box opens the dialog at the project folder.
            if (path.Length == 0)
                path = _env.Project.ProjectDir;  // default path is project folder, if empty

            browseWorkingDir.SelectedPath = path;
            if (browseWorkingDir.ShowDialog() == DialogResult.OK)
            {
                // Assigning Text raises TextChanged, which saves the chosen folder; cancelling the
                // dialog leaves the box and settings untouched.
                this.textWorkingDir.Text = browseWorkingDir.SelectedPath;
            }
        }

        private void control_TextChanged(object sender, EventArgs e)
        {
            Apply();
        }
    }
}
